// Stand-in for the host program (not the host itself): native calls and primitives of the compiler's dataflow graph.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.Linking;

namespace NationalInstruments.Dfir
{
    /// <summary>How a native parameter is passed, when not as a value of its own type.</summary>
    public enum NativeMethodParameterType
    {
        CString,
        AdaptToTypePointerToHandle
    }

    /// <summary>Which errors a native call checks for.</summary>
    public enum NativeMethodErrorCheckingLevel
    {
        None,
        AnyLabVIEWError
    }

    /// <summary>Builds the type of a native method: name, library, parameters, return type and calling convention.</summary>
    public class NativeMethodTypeBuilder
    {
        private readonly List<NIType> _parameters = new List<NIType>();
        private readonly TypeData _method;

        public NativeMethodTypeBuilder(string methodName, string libraryName)
        {
            _method = new TypeData(NIType.TypeKind.Method) { Name = methodName, Library = libraryName };
        }

        public CallingConvention NativeCallingConvention { get; set; } = CallingConvention.Cdecl;

        public NativeMethodErrorCheckingLevel ErrorCheckingLevel { get; set; }

        public NIType ReturnType { get; set; } = NITypes.Void;

        public void AddParameter(NIType type, string name)
        {
            AddParameter(type, name, type.IsPointer() ? "pointer" : "value");
        }

        public void AddParameter(NativeMethodParameterType kind, string name)
        {
            AddParameter(kind == NativeMethodParameterType.CString ? NITypes.String : NITypes.Void, name, kind.ToString());
        }

        private void AddParameter(NIType type, string name, string passing)
        {
            _parameters.Add(new NIType(new TypeData(NIType.TypeKind.Parameter) { Name = name, Element = type, Passing = passing, Identity = _method.Identity }));
        }

        public NIType CreateType()
        {
            _method.CallingConvention = NativeCallingConvention;
            _method.ErrorCheckingLevel = ErrorCheckingLevel;
            _method.Parameters = _parameters.ToArray();
            _method.Return = new NIType(new TypeData(NIType.TypeKind.Parameter) { Name = "return", Element = ReturnType, Passing = "return", Identity = _method.Identity });
            return new NIType(_method);
        }
    }

    public static class NativeMethodType
    {
        public static ExtendedQualifiedName GetExtendedQualifiedName(NIType nativeMethodType)
        {
            return new ExtendedQualifiedName(nativeMethodType.GetLibraryName(), nativeMethodType.GetName());
        }
    }

    /// <summary>The input and output terminals of one parameter of a method call.</summary>
    public sealed class TerminalInfo
    {
        internal TerminalInfo(Terminal input, Terminal output)
        {
            Input = input;
            Output = output;
        }

        public Terminal Input { get; }

        public Terminal Output { get; }
    }

    /// <summary>A call of a native or compiled method, with error in and error out.</summary>
    public class MethodCall : Node
    {
        private readonly Dictionary<NIType, TerminalInfo> _parameterTerminals = new Dictionary<NIType, TerminalInfo>();

        private MethodCall(Node parentNode, NIType methodType, CompilableDefinitionName name)
            : base(parentNode)
        {
            MethodType = methodType;
            Name = name;
            ErrorInTerminal = AddTerminal(Direction.Input, NITypes.Error, "#ei");
            ErrorOutTerminal = AddTerminal(Direction.Output, NITypes.Error, "#eo");
        }

        public NIType MethodType { get; }

        /// <summary>The compiled definition called, or null for a native call.</summary>
        public CompilableDefinitionName Name { get; }

        public Terminal ErrorInTerminal { get; }

        public Terminal ErrorOutTerminal { get; }

        /// <summary>A call into a native library; its parameter terminals come with UpdateTerminals.</summary>
        public static MethodCall CreateNativeCallWithErrorTerminals(Diagram diagram, NIType methodType)
        {
            return new MethodCall(diagram, methodType, null);
        }

        /// <summary>A call of a compiled method, with its parameter terminals.</summary>
        public static MethodCall CreateWithErrorTerminals(Diagram diagram, NIType methodType, CompilableDefinitionName name)
        {
            var call = new MethodCall(diagram, methodType, name);
            call.UpdateTerminals();
            return call;
        }

        /// <summary>Gives each parameter an input and an output terminal, and the return value an output.</summary>
        public void UpdateTerminals()
        {
            foreach (NIType parameter in MethodType.GetParameters())
            {
                if (!_parameterTerminals.ContainsKey(parameter))
                {
                    NIType type = parameter.GetElementType();
                    _parameterTerminals[parameter] = new TerminalInfo(
                        AddTerminal(Direction.Input, type, parameter.GetName()),
                        AddTerminal(Direction.Output, type, parameter.GetName()));
                }
            }
            NIType returnType = MethodType.GetReturnType();
            if (!_parameterTerminals.ContainsKey(returnType) && returnType.GetElementType() != NITypes.Void)
            {
                _parameterTerminals[returnType] = new TerminalInfo(null, AddTerminal(Direction.Output, returnType.GetElementType(), "return"));
            }
        }

        /// <summary>The terminals of a parameter, or of the return value, of this call's method type.</summary>
        public TerminalInfo GetTerminalInfo(NIType parameterType)
        {
            TerminalInfo info;
            if (!_parameterTerminals.TryGetValue(parameterType, out info))
            {
                throw new ArgumentException("Not a parameter of " + MethodType.GetName() + " with terminals: " + parameterType);
            }
            return info;
        }

        public override string Describe()
        {
            var parameters = MethodType.GetParameters().Select(p => p.GetName() + ": " + p.GetElementType() + " (" + p.GetParameterPassing() + ")");
            string callee = Name != null ? "call " + Name : "native call " + MethodType.GetLibraryName() + "!" + MethodType.GetName()
                + " " + MethodType.GetCallingConvention() + ", errors " + MethodType.GetErrorCheckingLevel();
            return "MethodCall " + callee + " (" + string.Join(", ", parameters) + ") returns " + MethodType.GetReturnType().GetElementType();
        }
    }

    /// <summary>A primitive operation with fixed terminals.</summary>
    public abstract class Primitive : Node
    {
        protected Primitive(Node parentNode)
            : base(parentNode)
        {
        }

        public override string Describe() => GetType().Name;
    }

    public class IsNotEqualTo0Primitive : Primitive
    {
        private IsNotEqualTo0Primitive(Node parentNode)
            : base(parentNode)
        {
            InputTerminal = AddTerminal(Direction.Input, NITypes.Int32, "x");
            OutputTerminal = AddTerminal(Direction.Output, NITypes.Boolean, "x != 0?");
        }

        public static IsNotEqualTo0Primitive Create(Diagram diagram) => new IsNotEqualTo0Primitive(diagram);

        public Terminal InputTerminal { get; }

        public Terminal OutputTerminal { get; }
    }

    public class IsLessThan0Primitive : Primitive
    {
        private IsLessThan0Primitive(Node parentNode)
            : base(parentNode)
        {
            InputTerminal = AddTerminal(Direction.Input, NITypes.Int32, "x");
            OutputTerminal = AddTerminal(Direction.Output, NITypes.Boolean, "x < 0?");
        }

        public static IsLessThan0Primitive Create(Diagram diagram) => new IsLessThan0Primitive(diagram);

        public Terminal InputTerminal { get; }

        public Terminal OutputTerminal { get; }
    }

    public class SelectPrimitive : Primitive
    {
        private SelectPrimitive(Node parentNode)
            : base(parentNode)
        {
            TrueValueTerminal = AddTerminal(Direction.Input, NITypes.String, "t");
            SelectTerminal = AddTerminal(Direction.Input, NITypes.Boolean, "s");
            FalseValueTerminal = AddTerminal(Direction.Input, NITypes.String, "f");
            OutputTerminal = AddTerminal(Direction.Output, NITypes.String, "s? t:f");
        }

        public static SelectPrimitive Create(Diagram diagram) => new SelectPrimitive(diagram);

        public Terminal TrueValueTerminal { get; }

        public Terminal SelectTerminal { get; }

        public Terminal FalseValueTerminal { get; }

        public Terminal OutputTerminal { get; }
    }

    public class IsEmptyStringOrPathPrimitive : Primitive
    {
        private IsEmptyStringOrPathPrimitive(Node parentNode)
            : base(parentNode)
        {
            InputTerminal = AddTerminal(Direction.Input, NITypes.String, "string/path");
            OutputTerminal = AddTerminal(Direction.Output, NITypes.Boolean, "empty?");
        }

        public static IsEmptyStringOrPathPrimitive Create(Diagram diagram) => new IsEmptyStringOrPathPrimitive(diagram);

        public Terminal InputTerminal { get; }

        public Terminal OutputTerminal { get; }
    }

    public class ConcatenateStringsNode : Primitive
    {
        private readonly Terminal[] _stringIn;

        private ConcatenateStringsNode(Node parentNode, int inputCount)
            : base(parentNode)
        {
            _stringIn = Enumerable.Range(0, inputCount).Select(i => AddTerminal(Direction.Input, NITypes.String, "string " + i)).ToArray();
            StringOutTerminal = AddTerminal(Direction.Output, NITypes.String, "concatenated string");
        }

        public static ConcatenateStringsNode Create(Diagram diagram, int inputCount) => new ConcatenateStringsNode(diagram, inputCount);

        public Terminal GetStringInTerminal(int index) => _stringIn[index];

        public Terminal StringOutTerminal { get; }
    }

    public class InitializeArrayNode : Primitive
    {
        private readonly Terminal[] _dimensionSizes;

        private InitializeArrayNode(Node parentNode, int dimensionCount)
            : base(parentNode)
        {
            ValueInTerminal = AddTerminal(Direction.Input, NITypes.UInt8, "element");
            _dimensionSizes = Enumerable.Range(0, dimensionCount).Select(i => AddTerminal(Direction.Input, NITypes.Int32, "dimension size " + i)).ToArray();
            ArrayOutTerminal = AddTerminal(Direction.Output, NITypes.ArrayOf(NITypes.UInt8), "initialized array");
        }

        public static InitializeArrayNode Create(Diagram diagram, int dimensionCount) => new InitializeArrayNode(diagram, dimensionCount);

        public Terminal GetDimensionSizeTerminal(int index) => _dimensionSizes[index];

        public Terminal ValueInTerminal { get; }

        public Terminal ArrayOutTerminal { get; }
    }

    public class ByteArrayToStringPrimitive : Primitive
    {
        private ByteArrayToStringPrimitive(Node parentNode)
            : base(parentNode)
        {
            ByteArrayInTerminal = AddTerminal(Direction.Input, NITypes.ArrayOf(NITypes.UInt8), "unsigned byte array");
            StringOutTerminal = AddTerminal(Direction.Output, NITypes.String, "string");
        }

        public static ByteArrayToStringPrimitive Create(Diagram diagram) => new ByteArrayToStringPrimitive(diagram);

        public Terminal ByteArrayInTerminal { get; }

        public Terminal StringOutTerminal { get; }
    }
}

// Stand-in for the host program (not the host itself): the compiler's plug-in interfaces and semantic analysis tools.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.CommonModel;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Linking;
using NationalInstruments.Compiler.SemanticAnalysis;

namespace NationalInstruments.CommonModel
{
    public enum MessageSeverity
    {
        Warning,
        ActionRequired,
        Error
    }

    public enum BuiltInMessageCategory
    {
        WireBreaking,
        TypeConflict,
        UnwiredTerminal
    }

    /// <summary>Names a message whose text is the resource <see cref="MessageKey"/> of a resource dictionary.</summary>
    public sealed class MessageDescriptor
    {
        public MessageDescriptor(string resourceDictionaryName, string messageKey)
        {
            ResourceDictionaryName = resourceDictionaryName;
            MessageKey = messageKey;
        }

        public string ResourceDictionaryName { get; }

        public string MessageKey { get; }
    }

    /// <summary>Provides the texts of a resource dictionary, exported under its ResourceDictionary metadata.</summary>
    public interface IStringResourceProvider
    {
        System.Resources.ResourceManager Descriptions { get; }

        System.Resources.ResourceManager AttributeTitles { get; }

        Func<string, object, string> AttributeValuesTranslator { get; }
    }
}

namespace NationalInstruments.DataValues
{
    /// <summary>A cluster value.</summary>
    public interface ICluster
    {
        IReadOnlyList<KeyValuePair<string, object>> Fields { get; }
    }

    public static class DataServices
    {
        public static ICluster CreateErrorCluster(bool status, int code, string source) => new ErrorCluster(status, code, source);

        private sealed class ErrorCluster : ICluster
        {
            public ErrorCluster(bool status, int code, string source)
            {
                Fields = new[]
                {
                    new KeyValuePair<string, object>("status", status),
                    new KeyValuePair<string, object>("code", code),
                    new KeyValuePair<string, object>("source", source)
                };
            }

            public IReadOnlyList<KeyValuePair<string, object>> Fields { get; }

            public override bool Equals(object obj) => obj is ErrorCluster && ToString() == obj.ToString();

            public override int GetHashCode() => ToString().GetHashCode();

            public override string ToString() => "{" + string.Join(", ", Fields.Select(f => f.Key + ": " + (f.Value is string ? "\"" + f.Value + "\"" : f.Value))) + "}";
        }
    }
}

namespace NationalInstruments.Compiler
{
    /// <summary>Cancels a compile.</summary>
    public struct CompileCancellationToken
    {
    }

    /// <summary>What the host is building for.</summary>
    public sealed class BuildSpec
    {
        public BuildSpec(string targetName)
        {
            TargetName = targetName;
        }

        public string TargetName { get; }
    }

    /// <summary>Gives a node what it needs to build its DFIR node.</summary>
    public interface IPluginNodeDfirBuilderHelper
    {
        BuildSpec BuildSpec { get; }
    }

    /// <summary>A source-model node that builds its own DFIR node.</summary>
    public interface IDfirBuilderNodeProvider
    {
        Node BuildDfirNode(PluginNodeTerminalInfo terminalInfo, IPluginNodeDfirBuilderHelper helper);
    }

    public static class DfirSourceModelUtilities
    {
        /// <summary>The DFIR dependency of a source-model dependency (which may be null) with the type it resolves to.</summary>
        public static DfirDependency CreateDfirDependencyFromQualifiedDependency(SourceModel.TypeDefinitionDependency dependency, NIType type, BuildSpec buildSpec)
        {
            return new DfirDependency(dependency?.TargetName, type);
        }
    }

    /// <summary>The name of a compiled definition.</summary>
    public sealed class CompilableDefinitionName
    {
        internal CompilableDefinitionName(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public static class ExtendedQualifiedNameHelper
    {
        public static CompilableDefinitionName CreateCompilableDefinitionName(this ExtendedQualifiedName name)
        {
            return new CompilableDefinitionName(name.ToString());
        }
    }
}

namespace NationalInstruments.Compiler.SemanticAnalysis
{
    /// <summary>What type propagation knows of the diagram.</summary>
    public interface ITypePropagationAccessor
    {
    }

    /// <summary>What a compile knows of its target.</summary>
    public interface ISemanticAnalysisTargetInfo
    {
    }

    public static class SemanticAnalysisTools
    {
        /// <summary>Whether the terminal is wired; an error on it when it isn't.</summary>
        public static bool TestRequiredTerminalConnected(this Terminal terminal)
        {
            if (!terminal.IsConnected)
            {
                terminal.SetDfirMessage(new DfirMessage(MessageSeverity.Error, BuiltInMessageCategory.UnwiredTerminal, null,
                    "Required terminal " + terminal.Identifier + " is not wired."));
            }
            return terminal.IsConnected;
        }

        /// <summary>A warning on the terminal when it isn't wired.</summary>
        public static bool TestRecommendedTerminalConnected(this Terminal terminal)
        {
            if (!terminal.IsConnected)
            {
                terminal.SetDfirMessage(new DfirMessage(MessageSeverity.Warning, BuiltInMessageCategory.UnwiredTerminal, null,
                    "Recommended terminal " + terminal.Identifier + " is not wired."));
            }
            return terminal.IsConnected;
        }

        /// <summary>Gives an input the type of the terminal wired to it.</summary>
        public static void PullInputType(this Terminal terminal)
        {
            if (terminal.ConnectedTerminal != null)
            {
                terminal.DataType = terminal.ConnectedTerminal.DataType;
            }
        }
    }

    public static class TerminalUserMessages
    {
        public static DfirMessage CreateTypeConflictMessage(NIType connectedType, NIType terminalType)
        {
            return new DfirMessage(MessageSeverity.Error, BuiltInMessageCategory.TypeConflict, null,
                "Type conflict: the wire carries " + connectedType + ", the terminal takes " + terminalType + ".");
        }
    }
}

namespace NationalInstruments.Compiler.SemanticAnalysis.Preambles
{
    /// <summary>Runs before a native call's reference terminal is compiled.</summary>
    public interface IReferenceTerminalPreamble
    {
        bool ShouldExecute(NIType terminalType);

        void ExecutePreamble(Terminal referenceTerminal, Terminal errorInputTerminal);
    }
}

namespace NationalInstruments.Dfir.Plugin
{
    /// <summary>When a plug-in node is replaced by its decomposition.</summary>
    public enum DecomposeStrategy
    {
        AfterSemanticAnalysis
    }

    /// <summary>User data of a plug-in node.</summary>
    public class CommonPluginNodeInfo
    {
    }

    /// <summary>One terminal of a plug-in node.</summary>
    public class CommonPluginNodeTerminalInfo
    {
        public string Name { get; set; }

        public Direction Direction { get; set; }

        public NIType DataType { get; set; }
    }

    /// <summary>The terminals of a plug-in node, in order.</summary>
    public class PluginNodeTerminalInfo
    {
        public PluginNodeTerminalInfo(IEnumerable<CommonPluginNodeTerminalInfo> terminals)
        {
            Terminals = terminals.ToList();
        }

        public IReadOnlyList<CommonPluginNodeTerminalInfo> Terminals { get; }
    }

    /// <summary>A DFIR node that a plug-in defines: it type-propagates and decomposes itself.</summary>
    public abstract class PluginNode : Node
    {
        protected PluginNode(Node parentNode, PluginNodeTerminalInfo terminalInfo)
            : base(parentNode)
        {
            foreach (var terminal in terminalInfo.Terminals)
            {
                AddTerminal(terminal.Direction, terminal.DataType, terminal.Name);
            }
        }

        protected PluginNode(Node parentNode, CommonPluginNodeInfo nodeInfo)
            : base(parentNode)
        {
        }

        protected PluginNode(Node parentNode, CommonPluginNodeInfo nodeInfo, IEnumerable<DfirDependency> dependencies)
            : base(parentNode)
        {
        }

        protected PluginNode(Node parentNode, PluginNode nodeToCopy, NodeCopyInfo copyInfo)
            : base(parentNode)
        {
            foreach (var terminal in nodeToCopy?.Terminals ?? new Terminal[0])
            {
                AddTerminal(terminal.Direction, terminal.DataType, terminal.Identifier);
            }
        }

        protected PluginNode(Node parentNode, PluginNodeTerminalInfo terminalInfo, IEnumerable<DfirDependency> dependencies)
            : this(parentNode, terminalInfo)
        {
        }

        public virtual IEnumerable<DfirDependency> Dependencies => Enumerable.Empty<DfirDependency>();

        /// <summary>Copies the node onto another parent.</summary>
        public Node CopyTo(Node newParentNode) => CopyNodeInto(newParentNode, new NodeCopyInfo());

        protected abstract Node CopyNodeInto(Node newParentNode, NodeCopyInfo copyInfo);

        public abstract DecomposeStrategy DecomposeWhen(ISemanticAnalysisTargetInfo targetInfo);

        public abstract Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, Compiler.CompileCancellationToken cancellationToken);

        public abstract Task DecomposeAsync(Diagram diagram, DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo, Compiler.CompileCancellationToken cancellationToken);
    }
}

namespace NationalInstruments.VI.Dfir
{
    /// <summary>A property of a UDR class that a property node reads or writes.</summary>
    public interface IUdrProperty
    {
        string Name { get; }
    }

    /// <summary>Runs before the accessor call of a property node on a UDR refnum is built.</summary>
    public interface IUdrPropertyNodePreamble
    {
        void Decompose(NIType udrClass, IEnumerable<IUdrProperty> properties, NIType methodType, ExtendedQualifiedName methodName, Dictionary<string, Terminal> methodInputTerminals);
    }

    /// <summary>Runs after the accessor call of a property node on a UDR refnum is built.</summary>
    public interface IUdrPropertyNodePostamble
    {
        void Decompose(NIType udrClass, IEnumerable<IUdrProperty> properties, NIType methodType, ExtendedQualifiedName methodName, Dictionary<string, MethodOutputTerminalInfo> methodOutputTerminals);
    }

    /// <summary>The UDR namespace whose property nodes a preamble or postamble serves.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UdrPropertyNodePreambleNamespaceAttribute : Attribute
    {
        public UdrPropertyNodePreambleNamespaceAttribute(string udrNamespace)
        {
            UdrNamespace = udrNamespace;
        }

        public string UdrNamespace { get; }
    }

    /// <summary>An output of the accessor call that later nodes read.</summary>
    public class MethodOutputTerminalInfo
    {
        public Terminal MethodTerminal { get; set; }
    }
}

namespace NationalInstruments.Linking
{
    /// <summary>The name of a definition together with where it lives.</summary>
    public sealed class ExtendedQualifiedName
    {
        public ExtendedQualifiedName(string location, string name)
        {
            Location = location;
            Name = name;
        }

        public string Location { get; }

        public string Name { get; }

        public override string ToString() => Location + "::" + Name;
    }
}

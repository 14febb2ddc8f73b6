/*
 * Reproduces how the host compiles a property node that reads one property of a UDR refnum.
 * Compile builds a native method type with session, value and length parameters and an Int32
 * return. It creates default-valued constants for every input, including error in. Each exported
 * preamble serving the refnum's UDR namespace may rewrite that input map before the accessor call
 * is created and wired from it. Postambles serving the same namespace then get a map of the
 * accessor's outputs, and afterwards the value and error outputs are wired to indicators. Run
 * prints the hook names in the order they ran, followed by the diagram.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Linking;
using NationalInstruments.VI.Dfir;

namespace IviPluginExample
{
    /// <summary>What the host made of a property node on a UDR refnum.</summary>
    public sealed class CompiledProperty
    {
        /// <summary>
        /// The root diagram holding the constants, the accessor call and the indicators that
        /// Compile creates.
        /// </summary>
        public Diagram Diagram { get; set; }

        /// <summary>The accessor call that reads the property.</summary>
        public MethodCall Accessor { get; set; }

        /// <summary>The hooks that ran, in order.</summary>
        public List<string> Hooks { get; } = new List<string>();
    }

    /// <summary>property &lt;refnum type&gt; &lt;property name&gt; &lt;value type&gt;: compiles a property node that reads one property.</summary>
    public static class PropertyCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            // Arguments are the refnum type, the property name and the value type, both types in
            // the command-line type syntax.
            CompiledProperty compiled = Compile(host, Host.ParseType(args[0]), args[1], Host.ParseType(args[2]));
            output.WriteLine("Property node " + args[0] + "." + args[1] + " (" + args[2] + "), hooks: " + string.Join(", ", compiled.Hooks));
            new DiagramPrinter(output).Print(compiled.Diagram);
        }

        /// <summary>
        /// Builds the accessor call of the property as the host does, with the preambles and
        /// postambles that serve the refnum's UDR namespace.
        /// </summary>
        public static CompiledProperty Compile(Host host, NIType refnumType, string propertyName, NIType valueType)
        {
            var result = new CompiledProperty { Diagram = Diagram.CreateRootDiagram() };
            Diagram diagram = result.Diagram;
            // The class name is the refnum's type-definition qualified name when it has one, and
            // otherwise its plain type text.
            string className = refnumType.GetTypeDefinitionQualifiedName()?.ToString() ?? refnumType.ToString();
            var methodName = new ExtendedQualifiedName(className, propertyName);
            // These parameter names must match keys of the inputs map, because each accessor input
            // terminal is looked up there by identifier.
            var builder = new NativeMethodTypeBuilder(propertyName, className) { ReturnType = NITypes.Int32 };
            builder.AddParameter(NITypes.UInt32, "UDR_Session");
            builder.AddParameter(valueType, "UDR_PropertyValue in");
            builder.AddParameter(NITypes.Int32, "Argument_Length");
            NIType methodType = builder.CreateType();
            var properties = new IUdrProperty[] { new UdrProperty(propertyName) };
            string udrNamespace = refnumType.GetRefnumUdrNamespace();

            // Keyed by terminal identifier, with "#ei" standing for the accessor's error-in
            // terminal. Preambles may change entries, and the accessor is wired from whatever the
            // map holds after they run.
            var inputs = new Dictionary<string, Terminal>
            {
                { "UDR_Session", Constant.Create(diagram, refnumType.CreateDefaultValue(), refnumType).OutputTerminal },
                { "UDR_PropertyValue in", Constant.Create(diagram, valueType.CreateDefaultValue(), valueType).OutputTerminal },
                { "Argument_Length", Constant.Create(diagram, 0, NITypes.Int32).OutputTerminal },
                { "#ei", Constant.Create(diagram, NITypes.Error.CreateDefaultValue(), NITypes.Error).OutputTerminal }
            };
            // Preambles run before the accessor exists, so they act only on the type, names,
            // properties and input terminals passed to them.
            foreach (var preamble in Serving(host.GetExports<IUdrPropertyNodePreamble>(), udrNamespace))
            {
                result.Hooks.Add(preamble.GetType().Name);
                preamble.Decompose(refnumType, properties, methodType, methodName, inputs);
            }

            // Every input terminal of the accessor needs a key in the inputs map, or the lookup
            // below throws KeyNotFoundException.
            result.Accessor = MethodCall.CreateWithErrorTerminals(diagram, methodType, methodName.CreateCompilableDefinitionName());
            foreach (var terminal in result.Accessor.InputTerminals)
            {
                WiringHelpers.WireTogether(inputs[terminal.Identifier], terminal);
            }

            // MethodReturnedError is the accessor's error out; MethodNodeError the error that came into it.
            var outputs = new Dictionary<string, MethodOutputTerminalInfo>
            {
                { "MethodReturnedError", new MethodOutputTerminalInfo { MethodTerminal = result.Accessor.ErrorOutTerminal } },
                { "UDR_Session", new MethodOutputTerminalInfo { MethodTerminal = Output(result.Accessor, "UDR_Session") } },
                { "MethodNodeError", new MethodOutputTerminalInfo { MethodTerminal = inputs["#ei"] } }
            };
            // Postambles receive the outputs map. They may replace the MethodReturnedError
            // terminal, and that entry is what the final error indicator is wired from.
            foreach (var postamble in Serving(host.GetExports<IUdrPropertyNodePostamble>(), udrNamespace))
            {
                result.Hooks.Add(postamble.GetType().Name);
                postamble.Decompose(refnumType, properties, methodType, methodName, outputs);
            }

            // The property node's outputs: the value read and its error out.
            WiringHelpers.WireTogether(Output(result.Accessor, "UDR_PropertyValue in"), Indicator.Create(diagram, valueType).InputTerminal);
            // Reading from the map rather than the accessor's error out lets a postamble's
            // replacement feed the error indicator.
            WiringHelpers.WireTogether(outputs["MethodReturnedError"].MethodTerminal, Indicator.Create(diagram, NITypes.Error).InputTerminal);
            return result;
        }

        /// <summary>The hooks whose namespace attribute names the UDR namespace.</summary>
        private static IEnumerable<T> Serving<T>(IEnumerable<Lazy<T, IDictionary<string, object>>> exports, string udrNamespace)
        {
            // A hook qualifies when its class carries at least one
            // UdrPropertyNodePreambleNamespaceAttribute whose UdrNamespace equals the refnum's;
            // postambles are matched by this same attribute type. ToList creates every export's
            // value before the caller iterates.
            return exports.Select(e => e.Value).Where(hook => hook.GetType()
                .GetCustomAttributes(typeof(UdrPropertyNodePreambleNamespaceAttribute), true)
                .Cast<UdrPropertyNodePreambleNamespaceAttribute>().Any(a => a.UdrNamespace == udrNamespace)).ToList();
        }

        /// <summary>
        /// First throws if the call has no output terminal with that identifier.
        /// </summary>
        private static Terminal Output(MethodCall call, string identifier) => call.OutputTerminals.First(t => t.Identifier == identifier);

        /// <summary>
        /// A minimal property description handed to the hooks, carrying only the name.
        /// </summary>
        private sealed class UdrProperty : IUdrProperty
        {
            public UdrProperty(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }
}

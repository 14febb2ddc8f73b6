/*
 * Reproduces the host's handling of a native call that takes one reference parameter. Compile
 * builds a call to UseReference, whose single parameter has the given type. It wires a
 * default-valued constant into that parameter and a default error into error in. Each exported
 * reference-terminal preamble that accepts the parameter's type may then add nodes to the diagram.
 * Plug-in nodes added this way are type-propagated afterwards. Run prints the preambles that ran,
 * the diagram and every message on any top-level node's terminals.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.Compiler.SemanticAnalysis.Preambles;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;

namespace IviPluginExample
{
    /// <summary>What the host made of a native call with a reference parameter.</summary>
    public sealed class CompiledReference
    {
        public Diagram Diagram { get; set; }

        public MethodCall Call { get; set; }

        /// <summary>The reference parameter's input terminal.</summary>
        public Terminal ReferenceTerminal { get; set; }

        /// <summary>The preambles that ran, in order.</summary>
        public List<string> Preambles { get; } = new List<string>();
    }

    /// <summary>reference &lt;type&gt;: compiles a native call whose reference parameter has that type, with a source of it wired.</summary>
    public static class ReferenceCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            var compiler = new HostCompiler(host);
            // One compiler serves both as the type-propagation accessor for inserted nodes and as
            // the source of message text below.
            CompiledReference compiled = Compile(host, compiler, Host.ParseType(args[0]));
            output.WriteLine("Native call with reference " + args[0] + ", preambles run: "
                + (compiled.Preambles.Count == 0 ? "none" : string.Join(", ", compiled.Preambles)));
            var printer = new DiagramPrinter(output);
            printer.Print(compiled.Diagram);
            output.WriteLine("  messages:");
            // Messages are gathered after Print so the printer already holds labels for these
            // nodes; only top-level nodes are scanned.
            foreach (var terminal in compiled.Diagram.Nodes.SelectMany(n => n.Terminals))
            {
                foreach (var message in terminal.Messages)
                {
                    output.WriteLine("    " + printer.Label(terminal) + ": " + message.Severity + " [" + message.Category + "] " + compiler.GetMessageText(message));
                }
            }
        }

        /// <summary>
        /// Builds the call and its source, runs the reference-terminal preambles that take the
        /// parameter's type, then type-propagates the nodes they inserted.
        /// </summary>
        public static CompiledReference Compile(Host host, HostCompiler compiler, NIType type)
        {
            var result = new CompiledReference { Diagram = Diagram.CreateRootDiagram() };
            var builder = new NativeMethodTypeBuilder("UseReference", "instrument.dll") { ReturnType = NITypes.Int32 };
            builder.AddParameter(type, "reference");
            NIType methodType = builder.CreateType();
            result.Call = MethodCall.CreateNativeCallWithErrorTerminals(result.Diagram, methodType);
            result.Call.UpdateTerminals();
            // The method type has exactly one parameter, so the first parameter is the reference.
            result.ReferenceTerminal = result.Call.GetTerminalInfo(methodType.GetParameters().First()).Input;
            // The reference terminal gets its source before any preamble runs, so preambles see it
            // already wired to a default value of the type.
            WiringHelpers.WireTogether(Constant.Create(result.Diagram, type.CreateDefaultValue(), type).OutputTerminal, result.ReferenceTerminal);
            WiringHelpers.WireTogether(Constant.Create(result.Diagram, NITypes.Error.CreateDefaultValue(), NITypes.Error).OutputTerminal, result.Call.ErrorInTerminal);

            // A snapshot taken before the preambles run, so the nodes they insert can be told
            // apart afterwards.
            var before = result.Diagram.Nodes.ToList();
            foreach (var preamble in host.GetExports<IReferenceTerminalPreamble>().Select(e => e.Value))
            {
                // Preambles are asked in export order with the terminal's data type, and each may
                // change the diagram before the next is asked.
                if (preamble.ShouldExecute(result.ReferenceTerminal.DataType))
                {
                    result.Preambles.Add(preamble.GetType().Name);
                    preamble.ExecutePreamble(result.ReferenceTerminal, result.Call.ErrorInTerminal);
                }
            }
            // Only inserted PluginNodes are type-propagated; the call and any other inserted nodes
            // are left as they are.
            foreach (var inserted in result.Diagram.Nodes.Except(before).OfType<PluginNode>())
            {
                inserted.DoTypePropagationAsync(compiler, default(CompileCancellationToken)).Wait();
            }
            return result;
        }
    }
}

/*
 * Runs the compile command. It creates the named node and splits each remaining argument into a
 * terminal name and a parsed type, then hands both to HostCompiler. It prints each DFIR terminal's
 * direction, type, wiring and messages. Only when compilation produced a decomposition does it
 * print that diagram and its terminal associations through DiagramPrinter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IviPluginExample
{
    /// <summary>compile &lt;node element name&gt; [&lt;terminal&gt;=&lt;type&gt; ...]</summary>
    public static class CompileCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            var node = host.CreateNode(args[0]);
            // Split with a limit of 2 cuts at the first '=' only, so "x=a=b" gives terminal "x"
            // and type text "a=b".
            var wired = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, NationalInstruments.DataTypes.NIType>(p[0], Host.ParseType(p[1])));
            var compiler = new HostCompiler(host);
            CompiledNode compiled = compiler.Compile(node, wired.ToList());
            output.WriteLine("Type propagation of " + args[0] + ":");
            // Messages are attached to terminals, so they are listed under each terminal. Their
            // text is resolved by the same compiler that produced them.
            foreach (var terminal in compiled.DfirNode.Terminals)
            {
                output.WriteLine("  " + terminal.Identifier + " (" + (terminal.Direction == NationalInstruments.Dfir.Direction.Input ? "input" : "output") + "): " + terminal.DataType + (terminal.IsConnected ? ", wired" : string.Empty));
                foreach (var message in terminal.Messages)
                {
                    output.WriteLine("    " + message.Severity + " [" + message.Category + "] " + compiler.GetMessageText(message));
                }
            }
            if (compiled.Decomposition == null)
            {
                output.WriteLine("Not decomposed: type propagation set an error.");
                return;
            }
            output.WriteLine("Decomposition:");
            new DiagramPrinter(output).Print(compiled.Decomposition, compiled.Associator);
        }
    }
}

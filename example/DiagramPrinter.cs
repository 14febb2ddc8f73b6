/*
 * Prints a DFIR diagram as text in up to three sections: nodes, wires and, when an associator is
 * given, terminal associations. PrintNodes walks the diagram depth-first, labelling each node N1,
 * N2 and so on in visiting order. It also collects every terminal it meets, including the inner
 * terminals of case-structure tunnels. Print then reads that collected state to list wires and
 * associations. Labels and terminals accumulate in the instance, so Label gives N-labels only to
 * nodes some earlier Print has visited.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Dfir;

namespace IviPluginExample
{
    /// <summary>Lists a diagram as the host's debugger shows it: nodes (frames nested), wires and associations.</summary>
    public sealed class DiagramPrinter
    {
        private readonly TextWriter _output;
        /// <summary>
        /// Filled by PrintNodes and consulted by Label, so only nodes already printed have an
        /// N-label here.
        /// </summary>
        private readonly Dictionary<Node, string> _labels = new Dictionary<Node, string>();
        /// <summary>
        /// Every terminal met while printing, both outer and tunnel-inner, from which Print picks
        /// the wire sinks.
        /// </summary>
        private readonly List<Terminal> _terminals = new List<Terminal>();

        public DiagramPrinter(TextWriter output)
        {
            _output = output;
        }

        public void Print(Diagram diagram, DecompositionTerminalAssociator associator = null)
        {
            PrintNodes(diagram, "  ");
            _output.WriteLine("  wires:");
            // Each wire is listed once, from its sink side: only connected non-source terminals
            // are taken, and the source is reached through ConnectedTerminal.
            foreach (var sink in _terminals.Where(t => !t.IsSource && t.IsConnected))
            {
                _output.WriteLine("    " + Label(sink.ConnectedTerminal) + " -> " + Label(sink));
            }
            if (associator != null)
            {
                _output.WriteLine("  associations:");
                foreach (var association in associator.Associations)
                {
                    _output.WriteLine("    " + association.Key + " = " + Label(association.Value));
                }
            }
        }

        /// <summary>A terminal as N3.name, or N3[1].name for the inner terminal of a structure's frame 1.</summary>
        public string Label(Terminal terminal)
        {
            string node;
            // A terminal whose node PrintNodes never visited is labelled by that node's
            // description in parentheses.
            if (!_labels.TryGetValue(terminal.ParentNode, out node))
            {
                node = "(" + terminal.ParentNode.Describe() + ")";
            }
            return node + (terminal.IsInner ? "[" + terminal.InnerDiagram.Index + "]" : string.Empty) + "." + terminal.Identifier;
        }

        private void PrintNodes(Diagram diagram, string indent)
        {
            foreach (var node in diagram.Nodes)
            {
                // Numbering uses the map's size, and the label is stored before any recursion. A
                // case structure labelled N2 with one node in each of two frames numbers those N3
                // and N4, and the next top-level node becomes N5.
                string label = "N" + (_labels.Count + 1);
                _labels[node] = label;
                _terminals.AddRange(node.Terminals);
                var caseStructure = node as CaseStructure;
                if (caseStructure == null)
                {
                    _output.WriteLine(indent + label + " " + node.Describe());
                    continue;
                }
                // Case structures print their selector type, tunnels and frames instead of a plain
                // description, and each frame recurses with a deeper indent.
                _output.WriteLine(indent + label + " CaseStructure, selector " + caseStructure.Selector.DataType);
                foreach (var tunnel in caseStructure.Tunnels)
                {
                    // Only frame 0's inner terminal type is shown. Every inner terminal is still
                    // collected, so wires inside any frame can be listed.
                    _output.WriteLine(indent + "  " + tunnel.GetOuterTerminal().Identifier + ": " + (tunnel.Direction == Direction.Input ? "input" : "output") + " " + tunnel.Mode
                        + ", outside " + tunnel.GetOuterTerminal().DataType + ", inside " + tunnel.GetInnerTerminal(0).DataType);
                    _terminals.AddRange(tunnel.InnerTerminals);
                }
                foreach (var frame in caseStructure.Diagrams)
                {
                    // The frame heading lists the selector ranges that choose that frame, joined
                    // with commas.
                    _output.WriteLine(indent + "  frame " + frame.Index + " [" + string.Join(", ", caseStructure.Selector.GetRanges(frame.Index)) + "]:");
                    PrintNodes(frame, indent + "    ");
                }
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using IviPluginExample;

namespace IviPlugin.Tests
{
    /// <summary>Compiles nodes as the example host does, and finds what the decomposition holds.</summary>
    internal static class TestDiagrams
    {
        public static readonly Host SharedHost = Host.Compose();

        public static CompiledNode Compile(string elementName, params string[] wiredTypes)
        {
            var wired = wiredTypes.Select(w => w.Split('=')).Select(p => new KeyValuePair<string, NIType>(p[0], Host.ParseType(p[1])));
            return new HostCompiler(SharedHost).Compile(SharedHost.CreateNode(elementName), wired.ToList());
        }

        public static IEnumerable<Node> AllNodes(Diagram diagram)
        {
            foreach (var node in diagram.Nodes)
            {
                yield return node;
                foreach (var frame in (node as Structure)?.Diagrams ?? new List<Diagram>())
                {
                    foreach (var inner in AllNodes(frame))
                    {
                        yield return inner;
                    }
                }
            }
        }

        public static MethodCall Call(CompiledNode compiled, string function)
        {
            return AllNodes(compiled.Decomposition).OfType<MethodCall>().Single(c => c.MethodType.GetName() == function);
        }

        public static Terminal Input(Node node, string identifier) => node.Terminals.Single(t => t.Identifier == identifier && t.Direction == Direction.Input);

        public static Terminal Output(Node node, string identifier) => node.Terminals.Single(t => t.Identifier == identifier && t.Direction == Direction.Output);

        /// <summary>The value of the constant wired to a terminal, through the tunnels that carry it.</summary>
        public static object WiredConstant(Terminal sink) => sink.ConnectedTerminal.IsInner ? WiredConstant(Outside(sink.ConnectedTerminal)) : ((Constant)sink.ConnectedTerminal.ParentNode).Value;

        /// <summary>The outer terminal of the tunnel that an inner terminal belongs to.</summary>
        public static Terminal Outside(Terminal inner) => ((Structure)inner.ParentNode).Tunnels.Single(t => t.InnerTerminals.Contains(inner)).GetOuterTerminal();

        /// <summary>The error cluster constant that stands in for an unwired error in.</summary>
        public static Constant NoErrorConstant(CompiledNode compiled) => AllNodes(compiled.Decomposition).OfType<Constant>().Single(c => c.Value is NationalInstruments.DataValues.ICluster);

        public static IEnumerable<Terminal> Associated(CompiledNode compiled, string identifier)
        {
            return compiled.Associator.Associations.Where(a => a.Key == identifier).Select(a => a.Value);
        }
    }
}

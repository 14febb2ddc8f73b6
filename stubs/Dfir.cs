// Stand-in for the host program (not the host itself): the compiler's dataflow graph (DFIR) that the plug-in builds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.Linking;

namespace NationalInstruments.Dfir
{
    /// <summary>The side of the data a terminal is on: an input takes data into its node, an output gives it out.</summary>
    public enum Direction
    {
        Input,
        Output
    }

    /// <summary>A node of the dataflow graph.</summary>
    public class Node
    {
        private readonly List<Terminal> _terminals = new List<Terminal>();

        protected Node(Node parentNode)
        {
            if (parentNode != null)
            {
                parentNode.AdoptChild(this);
            }
        }

        public Node ParentNode { get; private set; }

        /// <summary>The diagram that holds this node.</summary>
        public Diagram ParentDiagram => ParentNode as Diagram;

        public IReadOnlyList<Terminal> Terminals => _terminals;

        public List<Terminal> InputTerminals => _terminals.Where(t => t.Direction == Direction.Input).ToList();

        public List<Terminal> OutputTerminals => _terminals.Where(t => t.Direction == Direction.Output).ToList();

        /// <summary>A short description of the node for listings.</summary>
        public virtual string Describe() => GetType().Name;

        internal virtual void RemoveChild(Node child)
        {
        }

        internal virtual void AdoptChild(Node child)
        {
            throw new InvalidOperationException(GetType().Name + " holds no nodes.");
        }

        internal void SetParent(Node parent)
        {
            ParentNode = parent;
        }

        protected internal Terminal AddTerminal(Direction direction, NIType dataType, string identifier)
        {
            var terminal = new Terminal(this, direction, dataType, identifier, false);
            _terminals.Add(terminal);
            return terminal;
        }
    }

    /// <summary>A diagram: the nodes of a VI or of a structure's frame.</summary>
    public class Diagram : Node
    {
        private readonly List<Node> _nodes = new List<Node>();

        private Diagram(Node parentNode, int index)
            : base(null)
        {
            SetParent(parentNode);
            Index = index;
        }

        /// <summary>Creates the top diagram of a VI.</summary>
        public static Diagram CreateRootDiagram() => new Diagram(null, 0);

        internal static Diagram CreateFrame(Structure owner, int index) => new Diagram(owner, index);

        /// <summary>The frame's index in its structure.</summary>
        public int Index { get; }

        public IReadOnlyList<Node> Nodes => _nodes;

        /// <summary>Puts a node that was made without a parent on this diagram.</summary>
        public void AddNode(Node node)
        {
            node.ParentNode?.RemoveChild(node);
            AdoptChild(node);
        }

        internal override void AdoptChild(Node child)
        {
            _nodes.Add(child);
            child.SetParent(this);
        }

        internal override void RemoveChild(Node child)
        {
            _nodes.Remove(child);
        }

        public override string Describe() => "Diagram " + Index;
    }

    /// <summary>A terminal: where a wire meets a node.</summary>
    public class Terminal
    {
        private readonly List<Terminal> _sinks = new List<Terminal>();
        private readonly List<DfirMessage> _messages = new List<DfirMessage>();

        internal Terminal(Node parentNode, Direction direction, NIType dataType, string identifier, bool isInner)
        {
            ParentNode = parentNode;
            Direction = direction;
            DataType = dataType;
            Identifier = identifier;
            IsInner = isInner;
        }

        public Node ParentNode { get; }

        public Direction Direction { get; }

        public NIType DataType { get; set; }

        public string Identifier { get; }

        /// <summary>Whether this terminal faces the inside of a structure, where the data flows the other way.</summary>
        public bool IsInner { get; }

        /// <summary>The frame an inner terminal is in.</summary>
        public Diagram InnerDiagram { get; internal set; }

        /// <summary>Whether data leaves this terminal into a wire.</summary>
        public bool IsSource => (Direction == Direction.Output) != IsInner;

        /// <summary>The diagram on which this terminal is wired.</summary>
        public Diagram ParentDiagram => IsInner ? InnerDiagram : ParentNode.ParentDiagram;

        /// <summary>The source wired to a sink, or the first sink wired to a source.</summary>
        public Terminal ConnectedTerminal { get; private set; }

        public IReadOnlyList<Terminal> Sinks => _sinks;

        public bool IsConnected => ConnectedTerminal != null;

        public IReadOnlyList<DfirMessage> Messages => _messages;

        /// <summary>Wires this terminal to another, in either order.</summary>
        public void WireTo(Terminal other)
        {
            WiringHelpers.WireTogether(this, other);
        }

        internal void AddMessage(DfirMessage message)
        {
            _messages.Add(message);
        }

        internal static void Connect(Terminal source, Terminal sink)
        {
            if (sink.ConnectedTerminal != null)
            {
                Disconnect(sink);
            }
            sink.ConnectedTerminal = source;
            source._sinks.Add(sink);
            source.ConnectedTerminal = source._sinks[0];
        }

        private static void Disconnect(Terminal sink)
        {
            Terminal oldSource = sink.ConnectedTerminal;
            oldSource._sinks.Remove(sink);
            oldSource.ConnectedTerminal = oldSource._sinks.FirstOrDefault();
            sink.ConnectedTerminal = null;
        }

        public override string ToString() => Identifier;
    }

    /// <summary>Where a wire's source-model identity comes from.</summary>
    public enum SourceModelIdSource
    {
        NoSourceModelId
    }

    public static class WiringHelpers
    {
        /// <summary>Wires two terminals given in either order: the one that drives is the source.</summary>
        public static void WireTogether(Terminal first, Terminal second, SourceModelIdSource idSource = SourceModelIdSource.NoSourceModelId)
        {
            if (first.IsSource == second.IsSource)
            {
                throw new InvalidOperationException("Cannot wire " + first + " to " + second + ": both " + (first.IsSource ? "drive" : "take") + " data.");
            }
            if (first.ParentDiagram != second.ParentDiagram)
            {
                throw new InvalidOperationException("Cannot wire " + first + " to " + second + ": a wire stays on one diagram; data crosses a structure's border through a tunnel.");
            }
            if (first.IsSource)
            {
                Terminal.Connect(first, second);
            }
            else
            {
                Terminal.Connect(second, first);
            }
        }
    }

    /// <summary>A structure: a node with frames, tunnels and, for a case structure, a selector.</summary>
    public abstract class Structure : Node
    {
        private readonly List<Diagram> _diagrams = new List<Diagram>();
        private readonly List<Tunnel> _tunnels = new List<Tunnel>();

        protected Structure(Node parentNode)
            : base(parentNode)
        {
            CreateDiagram();
        }

        public IList<Diagram> Diagrams => _diagrams;

        public IReadOnlyList<Tunnel> Tunnels => _tunnels;

        public Diagram CreateDiagram()
        {
            var diagram = Diagram.CreateFrame(this, _diagrams.Count);
            _diagrams.Add(diagram);
            return diagram;
        }

        public Tunnel CreateTunnel(Direction direction, TunnelMode mode, NIType outerType, NIType innerType)
        {
            var tunnel = new Tunnel(this, direction, mode, outerType, innerType);
            _tunnels.Add(tunnel);
            return tunnel;
        }

        internal Terminal CreateInnerTerminal(Diagram frame, Direction direction, NIType type, string identifier)
        {
            return new Terminal(this, direction, type, identifier, true) { InnerDiagram = frame };
        }
    }

    /// <summary>A structure that runs the frame whose range holds the selector's value.</summary>
    public class CaseStructure : Structure
    {
        private CaseStructure(Node parentNode)
            : base(parentNode)
        {
            Selector = new CaseSelector(this);
        }

        public static CaseStructure Create(Diagram diagram) => new CaseStructure(diagram);

        public CaseSelector Selector { get; }

        public override string Describe() => "CaseStructure";
    }

    /// <summary>The selector of a case structure.</summary>
    public sealed class CaseSelector
    {
        private readonly CaseStructure _structure;
        private readonly Dictionary<int, List<DataRange>> _ranges = new Dictionary<int, List<DataRange>>();

        internal CaseSelector(CaseStructure structure)
        {
            _structure = structure;
            OuterTerminal = structure.AddTerminal(Direction.Input, NITypes.Void, "selector");
        }

        public NIType DataType { get; private set; }

        internal Terminal OuterTerminal { get; }

        public void SetDataType(NIType type)
        {
            DataType = type;
            OuterTerminal.DataType = type;
        }

        public void CreateRange(int diagramIndex, DataRange range)
        {
            if (diagramIndex < 0 || diagramIndex >= _structure.Diagrams.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(diagramIndex));
            }
            if (!_ranges.TryGetValue(diagramIndex, out var list))
            {
                _ranges[diagramIndex] = list = new List<DataRange>();
            }
            list.Add(range);
        }

        public IReadOnlyList<DataRange> GetRanges(int diagramIndex)
        {
            return _ranges.TryGetValue(diagramIndex, out var list) ? list : new List<DataRange>();
        }

        /// <summary>The frame that runs for a selector value.</summary>
        public int GetDiagramIndexForValue(object value)
        {
            return _ranges.Where(r => r.Value.Any(range => Equals(range.Value, value))).Select(r => r.Key).DefaultIfEmpty(-1).First();
        }

        public Terminal GetOuterTerminal(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return OuterTerminal;
        }
    }

    /// <summary>A set of selector values.</summary>
    public sealed class DataRange
    {
        private DataRange(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static DataRange CreateSingleValueRange(object value) => new DataRange(value);

        public override string ToString() => Value is bool ? Value.ToString().ToLowerInvariant() : Convert.ToString(Value);
    }

    public enum TunnelMode
    {
        LastValue
    }

    /// <summary>Carries data across a structure's border: one outer terminal, one inner terminal in each frame.</summary>
    public sealed class Tunnel
    {
        private readonly Terminal[] _inner;

        internal Tunnel(Structure structure, Direction direction, TunnelMode mode, NIType outerType, NIType innerType)
        {
            Structure = structure;
            Direction = direction;
            Mode = mode;
            string name = "tunnel " + (structure.Tunnels.Count + 1);
            OuterTerminal = structure.AddTerminal(direction, outerType, name);
            _inner = structure.Diagrams.Select(d => structure.CreateInnerTerminal(d, direction, innerType, name)).ToArray();
        }

        public Structure Structure { get; }

        public Direction Direction { get; }

        public TunnelMode Mode { get; }

        internal Terminal OuterTerminal { get; }

        public IReadOnlyList<Terminal> InnerTerminals => _inner;

        public Terminal GetOuterTerminal() => OuterTerminal;

        public Terminal GetInnerTerminal(int diagramIndex) => _inner[diagramIndex];
    }

    /// <summary>A constant value.</summary>
    public class Constant : Node
    {
        private Constant(Node parentNode, object value, NIType type)
            : base(parentNode)
        {
            Value = value;
            DataType = type;
            OutputTerminal = AddTerminal(Direction.Output, type, "value");
        }

        public object Value { get; }

        public NIType DataType { get; }

        public Terminal OutputTerminal { get; }

        public static Constant Create(Diagram diagram, object value, NIType type) => new Constant(diagram, value, type);

        public static Constant CreateConstantWithDefaultValue(Diagram diagram, NIType type) => new Constant(diagram, type.CreateDefaultValue(), type);

        public override string Describe() => "Constant " + DataType + " = " + FormatValue(Value);

        private static string FormatValue(object value)
        {
            var text = value as string;
            if (text != null)
            {
                return text.Length > 0 && text.Trim().Length == 0 ? "\"" + text.Length + " spaces\"" : "\"" + text + "\"";
            }
            return Convert.ToString(value);
        }
    }

    /// <summary>An indicator: takes the data wired to it.</summary>
    public class Indicator : Node
    {
        private Indicator(Node parentNode, NIType type)
            : base(parentNode)
        {
            InputTerminal = AddTerminal(Direction.Input, type, "value");
        }

        public static Indicator Create(Diagram diagram, NIType type) => new Indicator(diagram, type);

        public Terminal InputTerminal { get; }

        public override string Describe() => "Indicator " + InputTerminal.DataType;
    }

    /// <summary>A property node: reads or writes fields of its instance.</summary>
    public class PropertyNode : Node
    {
        private readonly List<PropertyItem> _items = new List<PropertyItem>();

        private PropertyNode(Node parentNode, NIType instanceType)
            : base(parentNode)
        {
            InstanceType = instanceType;
            InstanceInTerminal = AddTerminal(Direction.Input, instanceType, "reference in");
            InstanceOutTerminal = AddTerminal(Direction.Output, instanceType, "reference out");
        }

        public static PropertyNode Create(Diagram diagram, NIType instanceType, bool isPullingTypeFromInstance)
        {
            return new PropertyNode(diagram, instanceType) { PullInstanceTypeFromConnectedTerminal = isPullingTypeFromInstance };
        }

        public NIType InstanceType { get; }

        public bool PullInstanceTypeFromConnectedTerminal { get; set; }

        public Terminal InstanceInTerminal { get; }

        public Terminal InstanceOutTerminal { get; }

        public IReadOnlyList<PropertyItem> PropertyItems => _items;

        /// <summary>The index in Terminals of the first property item's terminal.</summary>
        public int PropertyItemsTerminalOffset => 2;

        public PropertyItem AddPropertyItem(NIFieldAccessPolicies access, NIType type, string name)
        {
            var direction = access == NIFieldAccessPolicies.Write ? Direction.Input : Direction.Output;
            var item = new PropertyItem(access, type, name, AddTerminal(direction, type, name));
            _items.Add(item);
            return item;
        }

        public override string Describe() => "PropertyNode " + InstanceType + " [" + string.Join(", ", _items.Select(i => (i.Access == NIFieldAccessPolicies.Write ? "write " : "read ") + i.Name + ": " + i.DataType)) + "]";
    }

    public sealed class PropertyItem
    {
        internal PropertyItem(NIFieldAccessPolicies access, NIType dataType, string name, Terminal terminal)
        {
            Access = access;
            DataType = dataType;
            Name = name;
            Terminal = terminal;
        }

        public NIFieldAccessPolicies Access { get; }

        public NIType DataType { get; }

        public string Name { get; }

        public Terminal Terminal { get; }
    }

    /// <summary>Records which terminals of a decomposition stand for each terminal of the decomposed node.</summary>
    public class DecompositionTerminalAssociator
    {
        private readonly List<KeyValuePair<string, Terminal>> _associations = new List<KeyValuePair<string, Terminal>>();
        private readonly Diagram _diagram;

        /// <summary>An associator for a decomposition into the given diagram.</summary>
        public DecompositionTerminalAssociator(Diagram diagram)
        {
            _diagram = diagram;
        }

        public IReadOnlyList<KeyValuePair<string, Terminal>> Associations => _associations;

        public void AssociateTerminalByIdentifier(string identifier, Terminal terminal)
        {
            if (terminal.ParentDiagram != _diagram)
            {
                throw new InvalidOperationException(identifier + " is associated with " + terminal + ", which is not on the diagram of the decomposition: the node's wires can't reach it.");
            }
            _associations.Add(new KeyValuePair<string, Terminal>(identifier, terminal));
        }
    }

    /// <summary>A dependency of a compiled node on another definition.</summary>
    public class DfirDependency
    {
        public DfirDependency(Core.QualifiedName targetName, NIType type)
        {
            TargetName = targetName;
            Type = type;
        }

        /// <summary>The definition depended on, or null when the source node had no dependency.</summary>
        public Core.QualifiedName TargetName { get; }

        public NIType Type { get; }
    }

    /// <summary>What a node copy replaces.</summary>
    public class NodeCopyInfo
    {
    }

    /// <summary>A message on a terminal: an error, a warning or a request for action.</summary>
    public sealed class DfirMessage
    {
        public DfirMessage(MessageSeverity severity, BuiltInMessageCategory category, MessageDescriptor descriptor, string text)
        {
            Severity = severity;
            Category = category;
            Descriptor = descriptor;
            Text = text;
        }

        public MessageSeverity Severity { get; }

        public BuiltInMessageCategory Category { get; }

        /// <summary>Where the text is to be looked up, for messages whose text is a resource.</summary>
        public MessageDescriptor Descriptor { get; }

        /// <summary>The text of built-in messages.</summary>
        public string Text { get; }

        /// <summary>Whether the message breaks the VI, so that it isn't compiled further.</summary>
        public bool IsError => Severity != MessageSeverity.Warning;
    }

    public static class DfirMessageHelper
    {
        public static void SetDfirMessage(this Terminal terminal, DfirMessage message)
        {
            terminal.AddMessage(message);
        }

        public static void SetDfirMessage(this Terminal terminal, MessageSeverity severity, BuiltInMessageCategory category, MessageDescriptor descriptor)
        {
            terminal.AddMessage(new DfirMessage(severity, category, descriptor, null));
        }
    }
}

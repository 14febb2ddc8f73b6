// Stand-in for the host program (not the host itself): the source model of VIs that the plug-in's nodes live in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.DynamicProperties;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel
{
    /// <summary>How an element is being created.</summary>
    public interface IElementCreateInfo
    {
    }

    public sealed class ElementCreateInfo : IElementCreateInfo
    {
        private ElementCreateInfo()
        {
        }

        /// <summary>A brand-new element.</summary>
        public static ElementCreateInfo ForNew { get; } = new ElementCreateInfo();

        /// <summary>An element being loaded from a saved file.</summary>
        public static ElementCreateInfo ForLoad { get; } = new ElementCreateInfo();
    }

    /// <summary>A part of a model tree.</summary>
    public class Element
    {
        private readonly List<Element> _children = new List<Element>();
        private TransactionManager _ownTransactionManager;

        public Element Parent { get; private set; }

        /// <summary>The elements this element is made of.</summary>
        public virtual IEnumerable<Element> Components => _children;

        public virtual XName XmlElementName => XName.Get(GetType().Name);

        /// <summary>Whether the element belongs to a model tree whose root holds a transaction manager.</summary>
        public bool Rooted => TransactionManager != null;

        public TransactionManager TransactionManager => _ownTransactionManager ?? Parent?.TransactionManager;

        public double Width { get; set; }

        public double Height { get; set; }

        public double MinHeight { get; set; }

        public IElementCreateInfo CreateInfo { get; private set; }

        /// <summary>Makes this element the root of a model tree.</summary>
        public void MakeRoot(TransactionManager transactionManager)
        {
            _ownTransactionManager = transactionManager;
        }

        /// <summary>Inserts a child element, as the editor does when the user places it.</summary>
        public void AddChild(Element child)
        {
            _children.Add(child);
            child.Parent = this;
        }

        protected virtual void Initialize(IElementCreateInfo info)
        {
            CreateInfo = info;
        }

        protected void OnComponentInserted(Element component)
        {
            if (component.Parent == this)
            {
                throw new InvalidOperationException(component.XmlElementName + " is already a component of this element.");
            }
            component.Parent = this;
        }

        /// <summary>Declares a property of <typeparamref name="TOwner"/> that is saved with the element.</summary>
        public static PropertySymbol ExposeStaticProperty<TOwner>(string name, Func<TOwner, object> getter, Action<TOwner, object> setter, PropertySerializer serializer, object defaultValue)
            where TOwner : Element
        {
            var symbol = new PropertySymbol(name, typeof(TOwner), e => getter((TOwner)e), (e, v) => setter((TOwner)e, v), serializer, defaultValue);
            PropertySymbol.Register(symbol);
            return symbol;
        }
    }

    /// <summary>A node on a diagram.</summary>
    public class Node : Element
    {
    }

    /// <summary>A terminal of a source-model node.</summary>
    public class NodeTerminal : Element
    {
        public NodeTerminal(Direction direction, NIType dataType, string name, TerminalHotspot hotspot)
        {
            Direction = direction;
            DataType = dataType;
            Name = name;
            Hotspot = hotspot;
        }

        public Direction Direction { get; }

        public NIType DataType { get; set; }

        /// <summary>The terminal's identifier.</summary>
        public string Name { get; }

        public TerminalHotspot Hotspot { get; }
    }

    public enum TerminalSize
    {
        Small,
        Custom
    }

    /// <summary>Where a terminal sits on its node.</summary>
    public sealed class TerminalHotspot
    {
        public TerminalHotspot(bool isOnLeft, TerminalSize size, int index, double x, double y)
        {
            IsOnLeft = isOnLeft;
            Size = size;
            Index = index;
            X = x;
            Y = y;
        }

        public bool IsOnLeft { get; }

        public TerminalSize Size { get; }

        public int Index { get; }

        public double X { get; }

        public double Y { get; }

        public override string ToString() => (IsOnLeft ? "left" : "right") + " row " + Index + " (" + X + ", " + Y + ")";
    }

    public static class TerminalHotspots
    {
        private static double RowHeight(TerminalSize size) => size == TerminalSize.Small ? 8 : 10;

        public static TerminalHotspot CreateInputTerminalHotspot(TerminalSize size, int index, double xOffset = 0, double yOffset = 0)
        {
            return new TerminalHotspot(true, size, index, xOffset, index * RowHeight(size) + RowHeight(size) / 2 + yOffset);
        }

        public static TerminalHotspot CreateOutputTerminalHotspot(TerminalSize size, double width, int index = 0)
        {
            return new TerminalHotspot(false, size, index, width, index * RowHeight(size) + RowHeight(size) / 2);
        }
    }

    /// <summary>A constant on a diagram.</summary>
    public class Literal : Element
    {
    }

    /// <summary>A control or indicator on a panel.</summary>
    public class UIModel : Element
    {
    }

    /// <summary>An element that owns data types stored in its properties.</summary>
    public interface IDataTypeReferenceOwner
    {
        void SetOwnedDataType(NIType dataType, PropertySymbol symbol);

        NIType GetOwnedDataType(PropertySymbol symbol);
    }

    /// <summary>The cache of an envoy's model.</summary>
    public static class BasicModelCache
    {
        public const string CacheSignaturePropertyName = "CacheSignature";
    }

    /// <summary>A file, such as an icon, that lives beside the owner's code.</summary>
    public sealed class ResourceUri
    {
        public ResourceUri(object owner, string relativePath)
        {
            Owner = owner;
            RelativePath = relativePath;
        }

        public object Owner { get; }

        public string RelativePath { get; }

        /// <summary>The name of the resource in the owner's assembly that this path names, or null.</summary>
        public string FindResourceName()
        {
            return Owner.GetType().Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals(RelativePath, StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith(RelativePath + ".", StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() => RelativePath;
    }
}

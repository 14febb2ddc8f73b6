/*
 * Defines the diagram node that deletes an Ivi session. It has a session input, an error input and
 * an error output. The XML parser or a caller builds it through Create, and IviNode.Initialize
 * then registers the terminals listed in Components. At compile time, BuildDfirNode turns the
 * node's type definition dependency and its current IviDefaultType into an
 * IviDeleteSessionNodeDfirPlugin.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    public class IviDeleteSessionNode : IviNode, IDfirBuilderNodeProvider
    {
        public NodeTerminal IviSessionTerminal { get; private set; }
        public NodeTerminal ErrorInTerminal { get; private set; }
        public NodeTerminal ErrorOutTerminal { get; private set; }
        public const string ElementName = "IviDeleteSessionNode";

        #region Construction and Initialization

        private IviDeleteSessionNode()
        {
            // The size is set before the terminals are built because the error-out hotspot reads
            // Width to place itself on the right edge.
            Height = 40;
            Width = 40;
            // The left-side inputs take hotspot rows 0 and 1. The session terminal starts as Void,
            // and each identifier comes from the DFIR plugin so the compiled terminals can be
            // matched to these ones.
            IviSessionTerminal = new NodeTerminal(Direction.Input, NITypes.Void, IviDeleteSessionNodeDfirPlugin.IviSessionTerminalIdentifier,TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 0));
            ErrorInTerminal = new NodeTerminal(Direction.Input, NITypes.Error, IviDeleteSessionNodeDfirPlugin.ErrorInTerminalIdentifier,TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 1));
            ErrorOutTerminal = new NodeTerminal(Direction.Output, NITypes.Error, IviDeleteSessionNodeDfirPlugin.ErrorOutTerminalIdentifier,TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Custom, Width, 1));
        }

        /// <summary>
        /// Maps the element name in the Ivi parsable namespace to this factory, so loading a saved
        /// diagram creates the node here.
        /// </summary>
        [XmlParserFactoryMethod(ElementName, IviNamespaceSchema.ParsableNamespaceName)]
        public static IviDeleteSessionNode Create(IElementCreateInfo elementCreateInfo)
        {
            // A null create info is treated as creating a brand new element rather than loading
            // one.
            if (elementCreateInfo == null)
                elementCreateInfo = ElementCreateInfo.ForNew;

            var node = new IviDeleteSessionNode();
            // Initialize must run after the constructor has built the terminals, because
            // IviNode.Initialize walks Components and inserts each one.
            node.Initialize(elementCreateInfo);
            return node;
        }

        /// <summary>
        /// Lists the terminals that IviNode.Initialize registers as components, so a terminal left
        /// out here is never inserted.
        /// </summary>
        public override IEnumerable<Element> Components
        {
            get
            {
                yield return IviSessionTerminal;
                yield return ErrorInTerminal;
                yield return ErrorOutTerminal;
            }
        }

        #endregion

        #region IXmlNamespaceable Members
        public override XName XmlElementName
        {
            get { return XName.Get(ElementName, IviNamespaceSchema.ParsableNamespaceName); }
        }
        #endregion

        #region IDfirBuilderNodeProvider Members

        /// <inheritdoc/>
        public NationalInstruments.Dfir.Node BuildDfirNode(PluginNodeTerminalInfo terminalInfo, IPluginNodeDfirBuilderHelper helper)
        {
            // Get the type definition dependency for this node.  If the dependency doesn't exist, we get null.
            TypeDefinitionDependency dependency = Dependencies.FirstOrDefaultOfType<TypeDefinitionDependency>(this);

            // Combines the found dependency, which may be null, with the node's current
            // IviDefaultType and the helper's build spec to produce the DFIR-side dependency.
            var udrDependency = DfirSourceModelUtilities.CreateDfirDependencyFromQualifiedDependency(dependency, IviDefaultType, helper.BuildSpec);

            List<DfirDependency> ddList = new List<DfirDependency>();
            ddList.Add(udrDependency);

            // The plugin receives the terminal info, the current IviDefaultType and the single
            // dependency, with null as its first argument.
            return new IviDeleteSessionNodeDfirPlugin(null, terminalInfo, IviDefaultType, ddList);
        }

        #endregion
    }
}

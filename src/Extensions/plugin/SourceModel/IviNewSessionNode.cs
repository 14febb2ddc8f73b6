/*
 * Defines the diagram node that creates a new Ivi session. Its inputs are a session, an error in,
 * a resource name string and a UInt32 session handle. Its outputs are the session and an error
 * out. Create constructs the node and runs IviNode.Initialize, which registers each terminal that
 * Components yields. BuildDfirNode looks up the node's inherited type definition dependency,
 * converts it using the current IviDefaultType, and returns an IviNewSessionNodeDfirPlugin that
 * the compiler works with.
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
    public class IviNewSessionNode : IviNode, IDfirBuilderNodeProvider
    {
        /// <summary>
        /// The element name is private, and both the factory attribute and XmlElementName use it to
        /// form the XML name.
        /// </summary>
        private const string ElementName = "IviNewSessionNode";

        public NodeTerminal IviSessionInTerminal { get; private set; }
        public NodeTerminal ErrorInTerminal { get; private set; }
        public NodeTerminal ResourceNameTerminal { get; private set; }
        public NodeTerminal IviSessionHandleTerminal { get; private set; }
        public NodeTerminal IviSessionOutTerminal { get; private set; }
        public NodeTerminal ErrorOutTerminal { get; private set; }

        #region Construction and Initialization

        private IviNewSessionNode()
        {
            // These dimensions come before the terminals because both output hotspots read Width.
            Height = 40;
            Width = 40;
            // Left inputs sit in rows 0 through 3 in this order.
            IviSessionInTerminal = new NodeTerminal(Direction.Input, NITypes.Void, IviNewSessionNodeDfirPlugin.IviSessionInTerminalIdentifier, TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 0));
            ErrorInTerminal = new NodeTerminal(Direction.Input, NITypes.Error, IviNewSessionNodeDfirPlugin.ErrorInTerminalIdentifier, TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 1));
            // The resource name is the only String input, and the handle below is the only UInt32
            // input. The session terminals start as Void.
            ResourceNameTerminal = new NodeTerminal(Direction.Input, NITypes.String, IviNewSessionNodeDfirPlugin.ResourceNameTerminalIdentifier, TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 2));
            IviSessionHandleTerminal = new NodeTerminal(Direction.Input, NITypes.UInt32, IviNewSessionNodeDfirPlugin.IviSessionHandleTerminalIdentifier, TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 3));
            // The session output has no row argument and sits on the right edge. The error output
            // is placed in row 1 beside it.
            IviSessionOutTerminal = new NodeTerminal(Direction.Output, NITypes.Void, IviNewSessionNodeDfirPlugin.IviSessionOutTerminalIdentifier, TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Custom, Width));
            ErrorOutTerminal = new NodeTerminal(Direction.Output, NITypes.Error, IviNewSessionNodeDfirPlugin.ErrorOutTerminalIdentifier, TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Custom, Width, 1));
        }

        [XmlParserFactoryMethod(ElementName, IviNamespaceSchema.ParsableNamespaceName)]
        public static IviNewSessionNode Create(IElementCreateInfo elementCreateInfo)
        {
            // A null create info falls back to the value for a new element, so the factory can be
            // called without one.
            if (elementCreateInfo == null)
                elementCreateInfo = ElementCreateInfo.ForNew;

            var node = new IviNewSessionNode();
            // Initialize runs after the constructor so that every terminal already exists when
            // IviNode.Initialize inserts the components.
            node.Initialize(elementCreateInfo);
            return node;
        }

        /// <summary>
        /// Yields the six terminals, the four inputs first. Each one yielded here is inserted as a
        /// component during Initialize.
        /// </summary>
        public override IEnumerable<Element> Components
        {
            get
            {
                yield return IviSessionInTerminal;
                yield return ErrorInTerminal;
                yield return ResourceNameTerminal;
                yield return IviSessionHandleTerminal;
                yield return IviSessionOutTerminal;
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

            // Converts the found dependency, which may be null, with the node's current
            // IviDefaultType and the helper's build spec.
            var udrDependency = DfirSourceModelUtilities.CreateDfirDependencyFromQualifiedDependency(dependency, IviDefaultType, helper.BuildSpec);

            List<DfirDependency> ddList = new List<DfirDependency>();
            ddList.Add(udrDependency);

            // Returns the compiled plugin built from the terminal info, the type and a list
            // holding the one dependency, with null as the first argument.
            return new IviNewSessionNodeDfirPlugin(null, terminalInfo, IviDefaultType, ddList);
        }

        #endregion
    }
}

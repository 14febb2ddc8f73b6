/*
 * Defines the diagram node that downcasts an Ivi class refnum to a more specific refnum type. It
 * takes the class refnum, a type input and an error input, and it produces the specific refnum and
 * an error output. The node is built through Create, which runs IviNode.Initialize to register
 * every terminal yielded by Components. BuildDfirNode wraps the node's type definition dependency
 * together with the current IviDefaultType and passes them into an IviDowncastNodeDfirPlugin,
 * which the compiler uses in place of this node.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    public class IviDowncastNode : IviNode, IDfirBuilderNodeProvider
    {
        /// <summary>
        /// This name is kept private, so the factory attribute and XmlElementName must both refer
        /// to it from inside the class.
        /// </summary>
        private const string ElementName = "IviDowncastNode";

        public NodeTerminal IviClassRefnumTerminal { get; private set; }
        public NodeTerminal TypeTerminal { get; private set; }
        public NodeTerminal ErrorInTerminal { get; private set; }
        public NodeTerminal IviSpecificRefnumTerminal { get; private set; }
        public NodeTerminal ErrorOutTerminal { get; private set; }

        #region Construction and Initialization

        private IviDowncastNode()
        {
            Height = 40;
            // Width has to be set before the outputs are built, since both output hotspots take
            // Width as their x position.
            Width = 40;
            // The class refnum input sits in row 0 and, like the other refnum terminals, starts
            // typed as Void.
            IviClassRefnumTerminal = new NodeTerminal(Direction.Input, NITypes.Void, IviDowncastNodeDfirPlugin.IviClassRefnumTerminalIdentifier,TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 0));
            // The type input also uses row 0, but with extra placement arguments 0, 20 and -3 so
            // that it does not overlap the class refnum hotspot.
            TypeTerminal = new NodeTerminal(Direction.Input, NITypes.Void, IviDowncastNodeDfirPlugin.TypeTerminalIdentifier, TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 0,20,-3));
            ErrorInTerminal = new NodeTerminal(Direction.Input, NITypes.Error, IviDowncastNodeDfirPlugin.ErrorInTerminalIdentifier,TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Custom, 1));
            // This output hotspot is given no row argument and sits on the right edge. The error
            // output below is explicitly placed in row 1.
            IviSpecificRefnumTerminal = new NodeTerminal(Direction.Output, NITypes.Void, IviDowncastNodeDfirPlugin.IviSpecificRefnumTerminalIdentifier,TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Custom, Width));
            ErrorOutTerminal = new NodeTerminal(Direction.Output, NITypes.Error, IviDowncastNodeDfirPlugin.ErrorOutTerminalIdentifier, TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Custom, Width, 1));
        }

        [XmlParserFactoryMethod(ElementName, IviNamespaceSchema.ParsableNamespaceName)]
        public static IviDowncastNode Create(IElementCreateInfo elementCreateInfo)
        {
            // A null create info is replaced with the value for a new element.
            if (elementCreateInfo == null)
                elementCreateInfo = ElementCreateInfo.ForNew;

            var node = new IviDowncastNode();
            node.Initialize(elementCreateInfo);
            return node;
        }

        /// <summary>
        /// Components yields all five terminals, inputs first. Initialize inserts each one, so a
        /// terminal missing from this list is never registered.
        /// </summary>
        public override IEnumerable<Element> Components
        {
            get
            {
                yield return IviClassRefnumTerminal;
                yield return TypeTerminal;
                yield return ErrorInTerminal;
                yield return IviSpecificRefnumTerminal;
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

            // The dependency found above may be null. It is converted together with the node's
            // current IviDefaultType and the build spec taken from the helper.
            var udrDependency = DfirSourceModelUtilities.CreateDfirDependencyFromQualifiedDependency(dependency, IviDefaultType, helper.BuildSpec);

            List<DfirDependency> ddList = new List<DfirDependency>();
            ddList.Add(udrDependency);

            // Builds the compiled plugin node from the terminal info, the current type and the
            // one-item dependency list, passing null as the first argument.
            return new IviDowncastNodeDfirPlugin(null, terminalInfo, IviDefaultType,ddList);
        }

        #endregion
    }
}

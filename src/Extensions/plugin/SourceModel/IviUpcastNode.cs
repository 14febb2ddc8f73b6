using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.Design;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Linking;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;
using NationalInstruments.DataTypes;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    /// <summary>
	/// Represents the IVI Upcast Node.
    /// </summary>
    public class IviUpcastNode : IviNode, IDfirBuilderNodeProvider
    {
        private const string ElementName = "IviUpcastNode";
        /// <summary>
        /// Gets the IVI specific refnum input terminal.
        /// </summary>
        public NodeTerminal IviSpecificRefnumTerminal { get; private set; }

        /// <summary>
        /// Gets the type input terminal.
        /// </summary>
        public NodeTerminal TypeTerminal { get; private set; }

        /// <summary>
        /// Gets the error terminal.
        /// </summary>
        public NodeTerminal ErrorInTerminal { get; private set; }

        /// <summary>
        /// Gets the IviClassRefnum output terminal.
        /// </summary>
        public NodeTerminal IviClassRefnumTerminal { get; private set; }

        /// <summary>
        /// Gets the error terminal.
        /// </summary>
        public NodeTerminal ErrorOutTerminal { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        private IviUpcastNode()
        {
            // Width is fixed first because the two output hotspots below are placed at x = Width.
            Height = 40;
            Width = 40;

            // Both refnum terminals start as Void and take their real types from the compiler
            // plugin.
            IviSpecificRefnumTerminal = new NodeTerminal(
                Direction.Input,
                NITypes.Void,
                IviUpcastNodeDfirPlugin.IviSpecificRefnumTerminalIdentifier,
                TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, 0));
            // This shares index 0 with the refnum input but is offset by 20 and -3, so the two
            // inputs do not overlap on the left edge.
            TypeTerminal = new NodeTerminal(
                Direction.Input,
                NITypes.Void,
                IviUpcastNodeDfirPlugin.TypeTerminalIdentifier,
                TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, 0, 20, -3));
            ErrorInTerminal = new NodeTerminal(
                Direction.Input,
                NITypes.Error,
                IviUpcastNodeDfirPlugin.ErrorInTerminalIdentifier,
                TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, 1));
            // The class refnum output is also untyped here; its type comes from the widening done
            // at compile time.
            IviClassRefnumTerminal = new NodeTerminal(
                Direction.Output,
                NITypes.Void,
                IviUpcastNodeDfirPlugin.IviClassRefnumTerminalIdentifier,
                TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Small, Width, 0));
            ErrorOutTerminal = new NodeTerminal(
                Direction.Output,
                NITypes.Error,
                IviUpcastNodeDfirPlugin.ErrorOutTerminalIdentifier,
                TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Small, Width, 1));
        }

        /// <summary>
        /// Creates a new IviUpcast node.
        /// </summary>
        /// <param name="elementCreateInfo">the element create information.</param>
        /// <returns> the created IVI upcast node. </returns>
        [XmlParserFactoryMethod(ElementName, IviNamespaceSchema.ParsableNamespaceName)]
        public static IviUpcastNode Create(IElementCreateInfo elementCreateInfo)
        {
            // Null means a new node is being placed rather than loaded from XML.
            if (elementCreateInfo == null)
            {
                elementCreateInfo = ElementCreateInfo.ForNew;
            }

            var element = new IviUpcastNode();
            // Initialize registers the terminals, so it has to follow construction.
            element.Initialize(elementCreateInfo);
            return element;
        }

        /// <summary>
        /// Gets an enumerable collection of the terminals of the node.
        /// </summary>
        public override IEnumerable<Element> Components
        {
            get
            {
                // The type terminal comes second, matching its position just after the specific
                // refnum input.
                yield return IviSpecificRefnumTerminal;
                yield return TypeTerminal;
                yield return ErrorInTerminal;
                yield return IviClassRefnumTerminal;
                yield return ErrorOutTerminal;
            }
        }

        /// <summary>
        /// Gets the XML element name of the IviUpcastNode element.
        /// </summary>
        public override XName XmlElementName
        {
            // Must stay identical to the element name and namespace in the factory attribute so
            // files round-trip.
            get { return XName.Get(ElementName, IviNamespaceSchema.ParsableNamespaceName); }
        }

        /// <summary>
        /// Build the DFIR node for the associated instance. This represents its contribution to the DFIR graph that the LabVIEW compiler builds.
        /// </summary>
        public NationalInstruments.Dfir.Node BuildDfirNode(PluginNodeTerminalInfo terminalInfo, IPluginNodeDfirBuilderHelper helper)
        {
            // The lookup can yield null when no type definition is linked; the dependency helper
            // receives it unchanged.
            var typeDefinition = Dependencies.FirstOrDefaultOfType<TypeDefinitionDependency>(this);
            var dependencies = new List<DfirDependency>();
            dependencies.Add(DfirSourceModelUtilities.CreateDfirDependencyFromQualifiedDependency(typeDefinition, IviDefaultType, helper.BuildSpec));
            // The returned node is what the compiler adds to its graph for this upcast.
            return new IviUpcastNodeDfirPlugin(null, terminalInfo, IviDefaultType, dependencies);
        }
    }
}

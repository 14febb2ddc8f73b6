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
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    /// <summary>
    /// Represents the IVI Refnum To Session node.
    /// </summary>
    public class IviRefnumToSessionNode : IviNode, IDfirBuilderNodeProvider
    {
        private const string ElementName = "IviRefnumToSessionNode";
        /// <summary>
        /// Gets the IVI session input terminal
        /// </summary>
        public NodeTerminal IviSessionTerminal { get; private set; }

        /// <summary>
        /// Gets the error cluster (in) terminal
        /// </summary>
        public NodeTerminal ErrorInTerminal { get; private set; }

        /// <summary>
        /// Gets the IviSession handle output terminal
        /// </summary>
        public NodeTerminal IviSessionHandleTerminal { get; private set; }

        /// <summary>
        /// Gets the error cluster(out) terminal
        /// </summary>
        public NodeTerminal ErrorOutTerminal { get; private set; }

        /// <summary>
        /// Private ctor
        /// </summary>
        private IviRefnumToSessionNode()
        {
            // The size is set before the terminals are built because the output hotspots read
            // Width to sit on the right edge.
            Height = 40;
            Width = 40;

            // Void leaves the refnum input untyped here; the compiler plugin resolves the concrete
            // refnum type later.
            IviSessionTerminal = new NodeTerminal(Direction.Input,
                NITypes.Void,
                IviRefnumToSessionNodeDfirPlugin.IviSessionTerminalIdentifier,
                TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, 0));

            ErrorInTerminal = new NodeTerminal(Direction.Input,
                NITypes.Error,
                IviRefnumToSessionNodeDfirPlugin.ErrorInTerminalIdentifier,
                TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.Small, 1));

            // The session handle is a 32-bit unsigned number, so downstream wiring must accept
            // UInt32.
            IviSessionHandleTerminal = new NodeTerminal(Direction.Output,
                NITypes.UInt32,
                IviRefnumToSessionNodeDfirPlugin.IviSessionHandleTerminalIdentifier,
                TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Small, Width, 0));

            ErrorOutTerminal = new NodeTerminal(Direction.Output,
                NITypes.Error,
                IviRefnumToSessionNodeDfirPlugin.ErrorOutTerminalIdentifier,
                TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.Small, Width, 1));
        }

        /// <summary>
        /// Creates a new IVI conversion node.
        /// </summary>
        /// <param name="elementCreateInfo">the element create information</param>
        /// <returns> the created IVI refnum to session node </returns>
        [XmlParserFactoryMethod(ElementName, IviNamespaceSchema.ParsableNamespaceName)]
        public static IviRefnumToSessionNode Create(IElementCreateInfo elementCreateInfo)
        {
            // A null create info means a brand-new node rather than one parsed from a saved file.
            if (elementCreateInfo == null)
            {
                elementCreateInfo = ElementCreateInfo.ForNew;
            }
            var element = new IviRefnumToSessionNode();
            // Initialize must run after the constructor so the terminals already exist when they
            // are registered as components.
            element.Initialize(elementCreateInfo);
            return element;
        }

        /// <summary>
        /// Gets an enumerable collection of the terminals of the node
        /// </summary>
        public override IEnumerable<Element> Components
        {
            get
            {
                // This order fixes the terminal sequence that Initialize registers; keep it
                // consistent with the hotspot indices.
                yield return IviSessionTerminal;
                yield return ErrorInTerminal;
                yield return IviSessionHandleTerminal;
                yield return ErrorOutTerminal;
            }
        }

        /// <summary>
        /// Gets the XML element name of the IviRefnumToSessionNode element
        /// </summary>
        public override XName XmlElementName
        {
            // The name and namespace must match the factory attribute on Create, or saved nodes
            // will not load.
            get { return XName.Get(ElementName, IviNamespaceSchema.ParsableNamespaceName); }
        }

        /// <summary>
        /// Build the DFIR node for the associated instance. This represents its contribution to the DFIR graph that the LabVIEW compiler builds.
        /// </summary>
        public NationalInstruments.Dfir.Node BuildDfirNode(PluginNodeTerminalInfo terminalInfo, IPluginNodeDfirBuilderHelper helper)
        {
            // The first type definition dependency may be null when none is linked; it is passed
            // on as is.
            var typeDefinition = Dependencies.FirstOrDefaultOfType<TypeDefinitionDependency>(this);
            var dependencies = new List<DfirDependency>();
            // The dependency carries the node's default type so the compiler can resolve the
            // refnum class for this build.
            dependencies.Add(DfirSourceModelUtilities.CreateDfirDependencyFromQualifiedDependency(typeDefinition, IviDefaultType, helper.BuildSpec));
            // The first argument is passed as null and the DFIR node is built from the terminal
            // info and type alone.
            return new IviRefnumToSessionNodeDfirPlugin(null, terminalInfo, IviDefaultType, dependencies);
        }
    }
}

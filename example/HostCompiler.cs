/*
 * Turns one source-model plug-in node into DFIR and runs it through the host's compile steps.
 * Compile builds the DFIR node from the element's terminals and places it on a fresh root diagram.
 * It wires a default-valued constant to each named input and an indicator to each named output,
 * then waits for type propagation. Only when no terminal carries an error message does it
 * decompose the node into a second root diagram with an associator. HostCompiler passes itself to
 * the plug-in as builder helper and type-propagation accessor, and GetMessageText resolves message
 * text through the host's exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler;
using NationalInstruments.Compiler.SemanticAnalysis;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.SourceModel;

namespace IviPluginExample
{
    /// <summary>What the host's compiler made of one node.</summary>
    public sealed class CompiledNode
    {
        /// <summary>
        /// The DFIR node built from the source element; its terminals carry the propagated types
        /// and messages.
        /// </summary>
        public PluginNode DfirNode { get; set; }

        /// <summary>
        /// Holds DfirNode together with the constants and indicators that Compile wires to it.
        /// </summary>
        public Diagram RootDiagram { get; set; }

        /// <summary>The decomposition, or null when type propagation set an error.</summary>
        public Diagram Decomposition { get; set; }

        /// <summary>
        /// Created together with Decomposition, so it is null whenever Decomposition is null.
        /// </summary>
        public DecompositionTerminalAssociator Associator { get; set; }

        /// <summary>
        /// Gathers the messages of every terminal of DfirNode; Compile checks these for errors
        /// before it decomposes.
        /// </summary>
        public IEnumerable<DfirMessage> Messages => DfirNode.Terminals.SelectMany(t => t.Messages);
    }

    /// <summary>The host's compiler: builds, type-propagates and decomposes a plug-in node.</summary>
    public sealed class HostCompiler : IPluginNodeDfirBuilderHelper, ITypePropagationAccessor, ISemanticAnalysisTargetInfo
    {
        private readonly Host _host;

        public HostCompiler(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// One build spec per compiler, named for the native target.
        /// </summary>
        public BuildSpec BuildSpec { get; } = new BuildSpec("NativeTarget");

        /// <summary>Compiles a source-model node with a constant of each given type wired to an input, and an indicator to an output.</summary>
        public CompiledNode Compile(Element node, IEnumerable<KeyValuePair<string, NIType>> wiredTypes)
        {
            // The terminal info comes from the element's NodeTerminal components, so the DFIR node
            // gets the same names, directions and types.
            var terminalInfo = new PluginNodeTerminalInfo(node.Components.OfType<NodeTerminal>().Select(t =>
                new CommonPluginNodeTerminalInfo { Name = t.Name, Direction = t.Direction, DataType = t.DataType }));
            var dfirNode = (PluginNode)((IDfirBuilderNodeProvider)node).BuildDfirNode(terminalInfo, this);
            var result = new CompiledNode { DfirNode = dfirNode, RootDiagram = Diagram.CreateRootDiagram() };
            result.RootDiagram.AddNode(dfirNode);
            foreach (var wired in wiredTypes)
            {
                // A name that matches no terminal stops compilation with an ArgumentException
                // naming the node and the terminal.
                Terminal terminal = dfirNode.Terminals.FirstOrDefault(t => t.Identifier == wired.Key);
                if (terminal == null)
                {
                    throw new ArgumentException(node.XmlElementName.LocalName + " has no terminal " + wired.Key);
                }
                // An input gets a constant holding the type's default value; an output gets an
                // indicator of that type.
                Terminal other = terminal.Direction == Direction.Input
                    ? Constant.Create(result.RootDiagram, wired.Value.CreateDefaultValue(), wired.Value).OutputTerminal
                    : Indicator.Create(result.RootDiagram, wired.Value).InputTerminal;
                WiringHelpers.WireTogether(other, terminal);
            }
            // Type propagation must finish before the error check below, because that check reads
            // the messages on the terminals.
            dfirNode.DoTypePropagationAsync(this, default(CompileCancellationToken)).Wait();
            if (!result.Messages.Any(m => m.IsError))
            {
                result.Decomposition = Diagram.CreateRootDiagram();
                result.Associator = new DecompositionTerminalAssociator(result.Decomposition);
                // Decomposition writes into the new diagram and into the associator created just
                // before it.
                dfirNode.DecomposeAsync(result.Decomposition, result.Associator, this, default(CompileCancellationToken)).Wait();
            }
            return result;
        }

        /// <summary>The text of a message; a resource message's text comes from the string resource provider exported for its dictionary.</summary>
        public string GetMessageText(DfirMessage message)
        {
            // A message without a descriptor carries its text directly.
            if (message.Descriptor == null)
            {
                return message.Text;
            }
            // The provider is chosen by matching its ResourceDictionary metadata to the
            // descriptor's dictionary name. If none matches, or it has no string for the key, a
            // placeholder naming the dictionary and key is returned.
            var provider = _host.GetExports<IStringResourceProvider>()
                .FirstOrDefault(e => (string)e.Metadata["ResourceDictionary"] == message.Descriptor.ResourceDictionaryName);
            return provider?.Value.Descriptions.GetString(message.Descriptor.MessageKey)
                ?? "(no text for " + message.Descriptor.ResourceDictionaryName + "/" + message.Descriptor.MessageKey + ")";
        }
    }
}

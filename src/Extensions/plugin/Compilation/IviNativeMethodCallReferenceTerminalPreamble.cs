/*
 * Registered through MEF as a reference terminal preamble, this runs only for terminals whose type
 * is an Ivi refnum type. When the value wired in is an integer, it inserts a refnum-to-session
 * node between the terminal and its source.
 */
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler.SemanticAnalysis.Preambles;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Transforms;
using NationalInstruments.DataTypes;
using NationalInstruments.Ivi.LabVIEW.Common;
using System.ComponentModel.Composition;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation;
using NationalInstruments.ExecutionFramework.Model;
using NationalInstruments.ExecutionFramework.Annotations;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Converts integer Ivi refnums wired to reference terminals into Ivi session handles.
    /// </summary>
    [Export(typeof(IReferenceTerminalPreamble))]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    public class IviNativeMethodCallReferenceTerminalPreamble : IReferenceTerminalPreamble
    {
        /// <inheritdoc />
        public bool ShouldExecute(NIType terminalType)
        {
            return UdrClassValidation.IsIviRefnumType(terminalType);
        }

        /// <inheritdoc />
        public void ExecutePreamble(Terminal referenceTerminal, Terminal errorInputTerminal)
        {
            // Other data types pass through with no new node.
            if (referenceTerminal.DataType.IsInteger())
            {
                IviRefnumToSessionNodeDfirPlugin node =
                    new IviRefnumToSessionNodeDfirPlugin(referenceTerminal.ParentDiagram, referenceTerminal.DataType);
                // The source is read from ConnectedTerminal here, before the next line wires
                // referenceTerminal to the node's session handle output instead.
                referenceTerminal.ConnectedTerminal.WireTo(node.IviSessionTerminal);
                node.IviSessionHandleTerminal.WireTo(referenceTerminal);
            }
        }
    }
}

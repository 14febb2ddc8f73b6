/*
 * Adds the IVI driver's error text to the error returned by a method call on an IVI UDR, after an
 * "<ERR>" marker in the error's source. It works on three output terminals that the caller passes
 * in methodOutputTerminals, and it scripts new nodes beside them. A case structure driven by
 * MethodReturnedError calls the native IviLv_DriverGetError in its error frame and yields an empty
 * string in the other frame. A read and a write of the error's "source" property, a concatenation
 * and a select then build the new source. Last, the MethodReturnedError entry is pointed at the
 * rewritten error, so later consumers see the change.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Linking;
using NationalInstruments.VI.Dfir;
using NationalInstruments.VI.SemanticAnalysis;
using NationalInstruments.Dfir;


namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Exported through MEF as a postamble for property nodes in the IVI refnum UDR namespace. It
    /// has no fields, so every call to Decompose works only from its arguments.
    /// </summary>
    [Export(typeof(IUdrPropertyNodePostamble))]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [UdrPropertyNodePreambleNamespace(IviRefnumInformation.UdrNamespace)]
    public class IviRefnumPostamble : IUdrPropertyNodePostamble
    {
        /// <summary>
        /// udrClass sets the is-class flag and the prefix sent to the driver. Callers see the
        /// result only through the replaced MethodReturnedError entry and the nodes added to the
        /// diagram.
        /// </summary>
        public void Decompose(NIType udrClass, IEnumerable<IUdrProperty> properties, NIType methodType,
            ExtendedQualifiedName methodName, Dictionary<string, MethodOutputTerminalInfo> methodOutputTerminals)
        {
            // All three terminals are needed. If any one is missing, the method returns without
            // adding nodes, and MethodReturnedError keeps its original terminal.
            if (!methodOutputTerminals.ContainsKey("MethodReturnedError") || !methodOutputTerminals.ContainsKey("UDR_Session") || !methodOutputTerminals.ContainsKey("MethodNodeError"))
                return;
            // Each new node goes on the diagram that owns the session terminal, so the added code
            // sits beside the method call whose outputs it consumes.
            Diagram diagram = methodOutputTerminals["UDR_Session"].MethodTerminal.ParentDiagram;
            Diagram noErrorDiagram;
            Diagram errorDiagram;
            // The selector is True on an error, so the True frame (given first) is errorDiagram, which asks the
            // driver for its error text, and the False frame is noErrorDiagram, used when there was no error.
            CaseStructure structure = CompilationUtility.CreateBooleanCaseStructure(diagram, out errorDiagram, out noErrorDiagram);

            // inErr carries MethodNodeError into the case structure, where the error frame feeds
            // it to the driver call's error input.
            Tunnel inErr = structure.CreateTunnel(Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            // outStr leaves the structure with the driver's text from the error frame, or with the
            // empty constant from the no-error frame. The emptiness test further down relies on
            // that empty default.
            Tunnel outStr = structure.CreateTunnel(Direction.Output, TunnelMode.LastValue, NITypes.String, NITypes.String);

            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, structure.Selector.GetOuterTerminal(0), SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(Constant.Create(noErrorDiagram, string.Empty, NITypes.String).OutputTerminal, outStr.GetInnerTerminal(noErrorDiagram.Index), SourceModelIdSource.NoSourceModelId);

            WiringHelpers.WireTogether(methodOutputTerminals["MethodNodeError"].MethodTerminal, inErr.GetOuterTerminal());

            // Describes the native entry point: an Int32 result and five parameters. Their order
            // matters, because the terminals below are fetched by index 0 to 4.
            NativeMethodTypeBuilder builder = CompilationUtility.CreateIviLvMethodInfo("IviLv_DriverGetError");
            builder.ReturnType = NITypes.Int32;
            builder.AddParameter(NativeMethodParameterType.CString, "name");
            builder.AddParameter(NITypes.Int16, "is class");
            builder.AddParameter(NativeMethodParameterType.CString, "prefix");
            builder.AddParameter(NativeMethodParameterType.CString, "errBuf");
            builder.AddParameter(NITypes.UInt32, "bufSize");
            NIType errorMethodType = builder.CreateType();
            CompilableDefinitionName compilableMethodName = ExtendedQualifiedNameHelper.CreateCompilableDefinitionName(NativeMethodType.GetExtendedQualifiedName(errorMethodType));
            MethodCall methodCall = MethodCall.CreateWithErrorTerminals(errorDiagram, errorMethodType, compilableMethodName);

            // Parameter 0 ("name") gets the session, 1 gets the is-class flag, 2 ("prefix") gets
            // the class name, 3 gets the buffer and 4 gets its size.
            TerminalInfo udrSessionTerminal = methodCall.GetTerminalInfo(errorMethodType.GetParameters().ElementAt(0));
            TerminalInfo isClassTerminal = methodCall.GetTerminalInfo(errorMethodType.GetParameters().ElementAt(1));
            TerminalInfo IviClassTerminal = methodCall.GetTerminalInfo(errorMethodType.GetParameters().ElementAt(2));
            TerminalInfo errBufTerminal = methodCall.GetTerminalInfo(errorMethodType.GetParameters().ElementAt(3));
            TerminalInfo bufSizeTerminal = methodCall.GetTerminalInfo(errorMethodType.GetParameters().ElementAt(4));
            // The session reaches the driver call through a tunnel into the error frame.
            Tunnel inSession = structure.CreateTunnel(Direction.Input, TunnelMode.LastValue, methodOutputTerminals["UDR_Session"].MethodTerminal.DataType, methodOutputTerminals["UDR_Session"].MethodTerminal.DataType);
            WiringHelpers.WireTogether(methodOutputTerminals["UDR_Session"].MethodTerminal, inSession.GetOuterTerminal(), SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(inSession.GetInnerTerminal(errorDiagram.Index), udrSessionTerminal.Input, SourceModelIdSource.NoSourceModelId);
            // The flag is 1 when UdrClassValidation.IsIviClass accepts udrClass and 0 otherwise.
            // It is fixed when the diagram is built.
            WiringHelpers.WireTogether(Constant.Create(errorDiagram, (short)(UdrClassValidation.IsIviClass(udrClass) ? 1 : 0), NITypes.Int16).OutputTerminal, isClassTerminal.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(Constant.Create(errorDiagram, udrClass.GetName(), NITypes.String).OutputTerminal, IviClassTerminal.Input, SourceModelIdSource.NoSourceModelId);


            // errBuf is a string of 512 spaces, and its length is also sent as bufSize, so the two
            // always agree. Changing 512 to 256 would send 256 spaces with bufSize 256.
            string bufString = new string(' ', 512);
            WiringHelpers.WireTogether(Constant.Create(errorDiagram, bufString, NITypes.String).OutputTerminal, errBufTerminal.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(Constant.Create(errorDiagram, (uint)bufString.Length, NITypes.UInt32).OutputTerminal, bufSizeTerminal.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(inErr.GetInnerTerminal(errorDiagram.Index), methodCall.ErrorInTerminal, SourceModelIdSource.NoSourceModelId);

            // The writer and the reader both take MethodReturnedError as their instance, with
            // PullInstanceTypeFromConnectedTerminal turned off. The reader's source value feeds
            // the concatenation and the select, and the writer stores the chosen value back.
            PropertyNode sourceWriterProp = PropertyNode.Create(diagram, NITypes.Error, false);
            sourceWriterProp.PullInstanceTypeFromConnectedTerminal = false;
            sourceWriterProp.AddPropertyItem(NIFieldAccessPolicies.Write, NITypes.String, "source");
            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, sourceWriterProp.InstanceInTerminal);

            PropertyNode sourceReaderProp = PropertyNode.Create(diagram, NITypes.Error, false);
            sourceReaderProp.PullInstanceTypeFromConnectedTerminal = false;
            sourceReaderProp.AddPropertyItem(NIFieldAccessPolicies.Read, NITypes.String, "source");
            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, sourceReaderProp.InstanceInTerminal);

            //The concatenate node to append <ERR> when needed
            ConcatenateStringsNode concNode = ConcatenateStringsNode.Create(diagram, 3);
            // The three inputs, in order, are the current source, "<ERR>", and the string leaving
            // outStr, since input 2 is wired at outStr's outer terminal. For example, source "A"
            // with driver text "B" gives "A<ERR>B".
            WiringHelpers.WireTogether(sourceReaderProp.PropertyItems[0].Terminal, concNode.GetStringInTerminal(0));
            WiringHelpers.WireTogether(Constant.Create(diagram, "<ERR>", NITypes.String).OutputTerminal, concNode.GetStringInTerminal(1));
            WiringHelpers.WireTogether(errBufTerminal.Output, outStr.GetInnerTerminal(errorDiagram.Index), SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(concNode.GetStringInTerminal(2), outStr.GetOuterTerminal(), SourceModelIdSource.NoSourceModelId);

            // The select keeps the original source when outStr is empty, as it is from the
            // no-error frame. Otherwise it uses the concatenated string, so the marker is added
            // only when text follows it.
            SelectPrimitive errSelPrim = SelectPrimitive.Create(diagram);
            IsEmptyStringOrPathPrimitive emptyStrPrim = IsEmptyStringOrPathPrimitive.Create(diagram);
            WiringHelpers.WireTogether(emptyStrPrim.InputTerminal, outStr.GetOuterTerminal());
            WiringHelpers.WireTogether(emptyStrPrim.OutputTerminal, errSelPrim.SelectTerminal);

            WiringHelpers.WireTogether(sourceReaderProp.PropertyItems[0].Terminal, errSelPrim.TrueValueTerminal);
            WiringHelpers.WireTogether(concNode.StringOutTerminal, errSelPrim.FalseValueTerminal);
            WiringHelpers.WireTogether(errSelPrim.OutputTerminal, sourceWriterProp.PropertyItems[0].Terminal);
            // This must come last, because the reader and the writer above were wired from the old
            // terminal. From here on, consumers of MethodReturnedError get the error with the
            // rewritten source.
            methodOutputTerminals["MethodReturnedError"].MethodTerminal = sourceWriterProp.InstanceOutTerminal;
        }
    }
}

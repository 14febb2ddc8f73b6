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
    [Export(typeof(IUdrPropertyNodePostamble))]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [UdrPropertyNodePreambleNamespace("Ivi")]
    public class IviRefnumPostamble : IUdrPropertyNodePostamble
    {
        public void Decompose(NIType udrClass, IEnumerable<IUdrProperty> properties, NIType methodType,
            ExtendedQualifiedName methodName, Dictionary<string, MethodOutputTerminalInfo> methodOutputTerminals)
        {
            // Without all three terminals there is nothing to wire, so the postamble leaves the
            // method node unchanged.
            if (!methodOutputTerminals.ContainsKey("MethodReturnedError") || !methodOutputTerminals.ContainsKey("UDR_Session") || !methodOutputTerminals.ContainsKey("MethodNodeError"))
                return;
            Diagram diagram = methodOutputTerminals["UDR_Session"].MethodTerminal.ParentDiagram;
            Diagram diagram1;
            Diagram diagram2;
            // The selector is True on an error, so the True frame (given first) is diagram2, which asks the
            // driver for its error text, and the False frame is diagram1, used when there was no error.
            CaseStructure structure = CompilationUtility.CreateBooleanCaseStructure(diagram, out diagram2, out diagram1);

            Tunnel inErr = structure.CreateTunnel(Direction.Input, TunnelMode.Unwired, NITypes.Error, NITypes.Error);
            Tunnel outStr = structure.CreateTunnel(Direction.Output, TunnelMode.Unwired, NITypes.String, NITypes.String);

            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, structure.Selector.GetOuterTerminal(0), SourceModelIdSource.Replacing);
            // With no driver error the outgoing string is empty, and the select further down then
            // keeps the original source text.
            WiringHelpers.WireTogether(Constant.Create(diagram1, string.Empty, NITypes.String).OutputTerminal, outStr.GetInnerTerminal(diagram1.Index), SourceModelIdSource.Implicit);

            // Upstream errors reach the driver call through this tunnel, so a failing earlier step
            // stops the text lookup from running.
            WiringHelpers.WireTogether(methodOutputTerminals["MethodNodeError"].MethodTerminal, inErr.GetOuterTerminal());

            NativeMethodTypeBuilder builder = CompilationUtility.CreateIviLvMethodInfo("IviLv_DriverGetError");
            builder.ReturnType = NITypes.Int32;
            builder.AddParameter(NativeMethodParameterType.CString, "name");
            builder.AddParameter(NITypes.Int16, "is class");
            builder.AddParameter(NativeMethodParameterType.CString, "prefix");
            builder.AddParameter(NativeMethodParameterType.CString, "errBuf");
            builder.AddParameter(NITypes.UInt32, "bufSize");
            NIType pType = builder.CreateType();
            CompilableDefinitionName methodNameX = ExtendedQualifiedNameHelper.CreateCompilableDefinitionName(NativeMethodType.GetExtendedQualifiedName(pType));
            MethodCall methodCall = MethodCall.CreateWithErrorTerminals(diagram2, pType, methodNameX);

            TerminalInfo udrSessionTerminal = methodCall.GetTerminalInfo(pType.GetParameters().ElementAt(0));
            TerminalInfo isDriverTerminal = methodCall.GetTerminalInfo(pType.GetParameters().ElementAt(1));
            TerminalInfo IviClassTerminal = methodCall.GetTerminalInfo(pType.GetParameters().ElementAt(2));
            TerminalInfo errBufTerminal = methodCall.GetTerminalInfo(pType.GetParameters().ElementAt(3));
            TerminalInfo bufSizeTerminal = methodCall.GetTerminalInfo(pType.GetParameters().ElementAt(4));
            // The session reaches the driver call through a tunnel into the error frame.
            Tunnel inSession = structure.CreateTunnel(Direction.Input, TunnelMode.Unwired, methodOutputTerminals["UDR_Session"].MethodTerminal.DataType, methodOutputTerminals["UDR_Session"].MethodTerminal.DataType);
            WiringHelpers.WireTogether(methodOutputTerminals["UDR_Session"].MethodTerminal, inSession.GetOuterTerminal(), SourceModelIdSource.Implicit);
            WiringHelpers.WireTogether(inSession.GetInnerTerminal(diagram2.Index), udrSessionTerminal.Input, SourceModelIdSource.Implicit);
            // The flag is 1 for an IVI class and 0 for a specific driver, and this choice decides
            // how the name passed beside it is read.
            WiringHelpers.WireTogether(Constant.Create(diagram2, (short)(UdrClassValidation.IsIviClass(udrClass) ? 1 : 0), NITypes.Int16).OutputTerminal, isDriverTerminal.Input, SourceModelIdSource.Implicit);
            WiringHelpers.WireTogether(Constant.Create(diagram2, udrClass.GetName(), NITypes.String).OutputTerminal, IviClassTerminal.Input, SourceModelIdSource.Implicit);


            // The 512 spaces give the native call a writable buffer. The bufSize wired below comes
            // from the same string's Length, so the two values always match.
            string bufString = new string(' ', 512);
            WiringHelpers.WireTogether(Constant.Create(diagram2, bufString, NITypes.String).OutputTerminal, errBufTerminal.Input, SourceModelIdSource.Implicit);
            WiringHelpers.WireTogether(Constant.Create(diagram2, (uint)bufString.Length, NITypes.UInt32).OutputTerminal, bufSizeTerminal.Input, SourceModelIdSource.Implicit);
            WiringHelpers.WireTogether(inErr.GetInnerTerminal(diagram2.Index), methodCall.ErrorInTerminal, SourceModelIdSource.Implicit);

            // This writer and the reader below both take the same returned error. The reader
            // supplies the old source text and the writer stores the result back into it.
            PropertyNode errTypeResolveProp = PropertyNode.Create(diagram, NITypes.Error, false);
            // The instance type stays fixed as the error cluster and is not pulled from the wire,
            // so the "source" item always resolves.
            errTypeResolveProp.PullInstanceTypeFromConnectedTerminal = false;
            errTypeResolveProp.AddPropertyItem(NIFieldAccessPolicies.Write, NITypes.String, "source");
            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, errTypeResolveProp.InstanceInTerminal);

            PropertyNode errorCheckingProp = PropertyNode.Create(diagram, NITypes.Error, false);
            errorCheckingProp.PullInstanceTypeFromConnectedTerminal = false;
            errorCheckingProp.AddPropertyItem(NIFieldAccessPolicies.Read, NITypes.String, "source");
            WiringHelpers.WireTogether(methodOutputTerminals["MethodReturnedError"].MethodTerminal, errorCheckingProp.InstanceInTerminal);

            //The concatenate node to append <ERR> when needed
            ConcatenateStringsNode concNode = ConcatenateStringsNode.Create(diagram, 3);
            WiringHelpers.WireTogether(errorCheckingProp.PropertyItems[0].Terminal, concNode.GetStringInTerminal(0));
            WiringHelpers.WireTogether(Constant.Create(diagram, "<ERR>", NITypes.String).OutputTerminal, concNode.GetStringInTerminal(1));
            WiringHelpers.WireTogether(errBufTerminal.Output, outStr.GetInnerTerminal(diagram2.Index), SourceModelIdSource.Implicit);
            // The string from the case structure becomes the third piece, giving old source +
            // "<ERR>" + driver text.
            WiringHelpers.WireTogether(concNode.GetStringInTerminal(2), outStr.GetOuterTerminal(), SourceModelIdSource.Implicit);

            SelectPrimitive errSelPrim = SelectPrimitive.Create(diagram);
            IsEmptyStringOrPathPrimitive emptyStrPrim = IsEmptyStringOrPathPrimitive.Create(diagram);
            WiringHelpers.WireTogether(emptyStrPrim.InputTerminal, outStr.GetOuterTerminal());
            // An empty driver string selects the True input. That input is the unchanged source,
            // so "<ERR>" is added only when there is text to append.
            WiringHelpers.WireTogether(emptyStrPrim.OutputTerminal, errSelPrim.SelectTerminal);

            WiringHelpers.WireTogether(errorCheckingProp.PropertyItems[0].Terminal, errSelPrim.TrueValueTerminal);
            WiringHelpers.WireTogether(concNode.StringOutTerminal, errSelPrim.FalseValueTerminal);
            WiringHelpers.WireTogether(errSelPrim.OutputTerminal, errTypeResolveProp.PropertyItems[0].Terminal);
            // Later consumers of MethodReturnedError must read the rewritten error. For that
            // reason the terminal is swapped for the writer's output last, after all reads from
            // the old terminal have been wired.
            methodOutputTerminals["MethodReturnedError"].MethodTerminal = errTypeResolveProp.InstanceOutTerminal;
        }
    }
}

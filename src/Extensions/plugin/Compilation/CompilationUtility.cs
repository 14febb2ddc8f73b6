using System;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Compiler.SemanticAnalysis;
using NationalInstruments.CommonModel;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.DataValues;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Presentation.Resources;
using NationalInstruments.Linking;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Provides a set of utility methods that are useful when compiling
    /// IVI-LabVIEW plugin nodes.
    /// </summary>
    public static class CompilationUtility
    {
        /// <summary>
        /// Creates the native method type builder for a method in the IVI-LabVIEW driver.
        /// </summary>
        /// <param name="methodName">The name of the method in the IVI-LabVIEW driver.</param>
        /// <returns>A new method type info object for the IVI-LabVIEW driver.</returns>
        internal static NativeMethodTypeBuilder CreateIviLvMethodInfo (string methodName)
        {
            // Every driver entry point shares the same library, the StdCall convention and LabVIEW
            // error checking, so callers only add the return type and parameters.
            return new NativeMethodTypeBuilder (methodName,
                InternalStringResources.IviLvDllName)
            {
                NativeCallingConvention = CallingConvention.StdCall,
                ErrorCheckingLevel = NativeMethodErrorCheckingLevel.AnyLabVIEWError
            };
        }

        /// <summary>
        /// Creates a new case structure with two frames.  The first frame
        /// is for the true case, and the second frame is for the false case. 
        /// </summary>
        internal static CaseStructure CreateBooleanCaseStructure (Diagram diagram,
            out Diagram trueDiagram, out Diagram falseDiagram)
        {
            // CreateDiagram adds the second frame; the code reads Diagrams[0] and Diagrams[1], so
            // it assumes exactly two frames exist after this call.
            var caseStructure = CaseStructure.Create (diagram);
            caseStructure.CreateDiagram ();
            trueDiagram = caseStructure.Diagrams [0];
            falseDiagram = caseStructure.Diagrams [1];
            // The selector has to be Boolean before the ranges are added, because each range is a
            // single Boolean value.
            caseStructure.Selector.SetDataType (NITypes.Boolean);
            // Frames are chosen by range, not by position: true selects frame 0 and false selects
            // frame 1.
            caseStructure.Selector.CreateRange (trueDiagram.Index, DataRange.CreateSingleValueRange (true));
            caseStructure.Selector.CreateRange (falseDiagram.Index, DataRange.CreateSingleValueRange (false));
            return caseStructure;
        }

        /// <summary>
        /// This structure is used to handle IVI-LabVIEW driver call results.
        /// When a nonzero error code is returned, its description is read from the driver
        /// and relayed through the error out terminal; otherwise the incoming error passes through.
        /// </summary>
        internal static void ScriptErrorCaseStructure (Diagram diagram, Terminal errCodeTerminal,
            Terminal errorInTerminal, out Terminal errorOutTerminal)
        {
            Diagram trueDiag, falseDiag;
            var caseStruct = CreateBooleanCaseStructure (diagram, out trueDiag, out falseDiag);
            // The selector is driven by "code != 0", so a code of 0 goes to the false frame and
            // the incoming error is passed through unchanged.
            var isNotZero = IsNotEqualTo0Primitive.Create (diagram);
            var errorOutTunnel = caseStruct.CreateTunnel (Direction.Output, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            var errorInTunnel = caseStruct.CreateTunnel (Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            var errCodeTunnel = caseStruct.CreateTunnel (Direction.Input, TunnelMode.LastValue, NITypes.Int32, NITypes.Int32);
            // Only the false frame is wired directly from error in to error out; the true frame's
            // output comes from the property node below.
            WiringHelpers.WireTogether (errorInTunnel.GetInnerTerminal (falseDiag.Index), errorOutTunnel.GetInnerTerminal (falseDiag.Index), SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errCodeTerminal, errCodeTunnel.GetOuterTerminal (), SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errorInTerminal, errorInTunnel.GetOuterTerminal (), SourceModelIdSource.NoSourceModelId);
            errorOutTerminal = errorOutTunnel.GetOuterTerminal ();
            // The code terminal fans out to the tunnel and to the comparison; the true frame reads
            // the code through the tunnel.
            WiringHelpers.WireTogether (errCodeTerminal, isNotZero.InputTerminal, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (isNotZero.OutputTerminal, caseStruct.Selector.GetOuterTerminal (0), SourceModelIdSource.NoSourceModelId);
           
            //Get error decription string
            NativeMethodTypeBuilder errMsgInfo = CreateIviLvMethodInfo ("IviLv_GetErrorMsg");
            errMsgInfo.ReturnType = NITypes.Int32;
            errMsgInfo.AddParameter (NITypes.Int32, "errCode");
            errMsgInfo.AddParameter (NativeMethodParameterType.CString, "errBuf");
            errMsgInfo.AddParameter (NITypes.UInt32, "bufLen");
            NIType errMsgMethodType = errMsgInfo.CreateType ();
            MethodCall errMsgMethodCall = MethodCall.CreateNativeCallWithErrorTerminals (trueDiag, errMsgMethodType);
            errMsgMethodCall.UpdateTerminals ();

            // ElementAt indexes follow the AddParameter order above: 0 is errCode, 1 is errBuf, 2
            // is bufLen.
            var errCodeTerminalInfo = errMsgMethodCall.GetTerminalInfo (errMsgMethodType.GetParameters().ElementAt(0));
            var errBufTerminalInfo = errMsgMethodCall.GetTerminalInfo (errMsgMethodType.GetParameters().ElementAt(1));
            var bufLenTerminalInfo = errMsgMethodCall.GetTerminalInfo (errMsgMethodType.GetParameters().ElementAt(2));
            WiringHelpers.WireTogether (errCodeTerminalInfo.Input, errCodeTunnel.GetInnerTerminal (trueDiag.Index), SourceModelIdSource.NoSourceModelId);
           
            // The driver writes the message into this buffer. It holds 512 characters and bufLen
            // is derived from it, so the two always agree; for example, a 512-space string gives a
            // bufLen of 512.
            string errBufString = new string(' ', 512);
            WiringHelpers.WireTogether (Constant.Create (trueDiag, errBufString, NITypes.String).OutputTerminal, errBufTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (Constant.Create (trueDiag, (uint) errBufString.Length, NITypes.UInt32).OutputTerminal, bufLenTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);

            //Set Error Cluster
            var errorSetterProperty = PropertyNode.Create (trueDiag, NITypes.Error, false);
            errorSetterProperty.PullInstanceTypeFromConnectedTerminal = false;
            // PropertyItems[0], [1] and [2] below refer to source, code and status in this order,
            // so reordering these calls changes the wiring.
            errorSetterProperty.AddPropertyItem (NIFieldAccessPolicies.Write, NITypes.String, "source");
            errorSetterProperty.AddPropertyItem (NIFieldAccessPolicies.Write, NITypes.Int32, "code");
            errorSetterProperty.AddPropertyItem (NIFieldAccessPolicies.Write, NITypes.Boolean, "status");
            // Status is set only for negative codes. A positive nonzero code still writes source
            // and code, but status is false, so it acts as a warning rather than an error.
            var errLessThanZero = IsLessThan0Primitive.Create (trueDiag);
            WiringHelpers.WireTogether (errCodeTunnel.GetInnerTerminal (trueDiag.Index), errLessThanZero.InputTerminal, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errLessThanZero.OutputTerminal, errorSetterProperty.PropertyItems [2].Terminal, SourceModelIdSource.NoSourceModelId);
            // The property node takes the incoming error as its instance and replaces its fields,
            // so the true frame's output is the changed copy.
            WiringHelpers.WireTogether (errorInTunnel.GetInnerTerminal (trueDiag.Index), errorSetterProperty.InstanceInTerminal, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errorOutTunnel.GetInnerTerminal (trueDiag.Index), errorSetterProperty.InstanceOutTerminal, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errBufTerminalInfo.Output, errorSetterProperty.PropertyItems [0].Terminal, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether (errCodeTunnel.GetInnerTerminal (trueDiag.Index), errorSetterProperty.PropertyItems [1].Terminal, SourceModelIdSource.NoSourceModelId);
        }

        internal static Terminal BundleError (Diagram diagram, int code = 0, string source = "", int error = 0)
        {
            // Only an error of 1 sets status to true; any other value builds a non-error cluster
            // with the given code and source. The defaults give the no-error cluster.
            ICluster errCluster = DataServices.CreateErrorCluster (error == 1, code, source);
            var err = Constant.Create (diagram, errCluster, NITypes.Error);
            return err.OutputTerminal;
        }

        /// <summary>
        /// Reads "status" from the error coming in and forwards the whole cluster to errorOutput.
        /// When errorIn is null, the node's own "error in" terminal is used instead of a wire.
        /// </summary>
        internal static Terminal GetErrorStatus (Diagram diagram, DecompositionTerminalAssociator terminalAssociator,
            Terminal errorOutput, Terminal errorIn = null)
        {
            //Get Error status from inbound error cluster
            var errorOutProperty = PropertyNode.Create (diagram, NITypes.Error, false);
            errorOutProperty.PullInstanceTypeFromConnectedTerminal = false;
            errorOutProperty.AddPropertyItem (NIFieldAccessPolicies.Read, NITypes.Boolean, "status");
            var errTerminals = errorOutProperty.Terminals;
            // Property item terminals start after the instance terminals, so the offset gives the
            // index of the single "status" item.
            int errStatusOffset = errorOutProperty.PropertyItemsTerminalOffset;
            if (errorIn == null) {
                terminalAssociator.AssociateTerminalByIdentifier ("error in", errorOutProperty.InstanceInTerminal);
            } else {
                WiringHelpers.WireTogether (errorIn, errorOutProperty.InstanceInTerminal, SourceModelIdSource.NoSourceModelId);
            }
            WiringHelpers.WireTogether (errorOutProperty.InstanceOutTerminal, errorOutput, SourceModelIdSource.NoSourceModelId);
            return errTerminals [errStatusOffset];
        }
    }
}

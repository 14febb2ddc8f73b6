/*
 * Rewrites the input terminals of a UDR class property node before the property call is built, for
 * classes in the IVI refnum namespace. When a "UDR_Session" input is present, it inserts a native
 * call that looks up the driver session by resource name and puts that call's output in place of
 * the session terminal. When the property value is a string and an "Argument_Length" input exists,
 * it first calls the property method and then replaces the value input with a zero-filled string
 * whose length is that call's return value. The dictionary is changed in place, so the caller sees
 * the substituted terminals.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.Linking;
using NationalInstruments.VI.Dfir;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Exposes a preamble which will be called when building a UDR class's property node.
    /// </summary>
    [Export(typeof(IUdrPropertyNodePreamble))]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [UdrPropertyNodePreambleNamespace(IviRefnumInformation.UdrNamespace)]
    public class IviRefnumPreamble : IUdrPropertyNodePreamble
    {
        public void Decompose(NIType udrClass, IEnumerable<IUdrProperty> properties, NIType methodType, ExtendedQualifiedName methodName, Dictionary<string, Terminal> methodInputTerminals)
        {
            if (methodInputTerminals.ContainsKey("UDR_Session"))
            {
                var diagram = methodInputTerminals["UDR_Session"].ParentDiagram;
                // The native lookup takes the resource name as a C string, an Int16 flag for
                // whether the class is an IVI class, and a pointer to a UInt32 that carries the
                // driver session out.
                var nativeMethodTypeBuilder = CompilationUtility.CreateIviLvMethodInfo("IviLv_GetDriverSessionByName");
                nativeMethodTypeBuilder.ReturnType = NITypes.Int32;
                nativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.CString, "name"); // ResourceName
                nativeMethodTypeBuilder.AddParameter(NITypes.Int16, "is class"); // Is Class
                nativeMethodTypeBuilder.AddParameter(NITypes.UInt32.MakePointer(), "driver session"); // Driver Session
                NIType methodNIType = nativeMethodTypeBuilder.CreateType();
                MethodCall methodCall = MethodCall.CreateNativeCallWithErrorTerminals(diagram, methodNIType);
                methodCall.UpdateTerminals();
                var resourceName = methodCall.GetTerminalInfo(methodNIType.GetParameters().ElementAt(0));
                var isClass = methodCall.GetTerminalInfo(methodNIType.GetParameters().ElementAt(1));
                var driverSession = methodCall.GetTerminalInfo(methodNIType.GetParameters().ElementAt(2));

                WiringHelpers.WireTogether(methodInputTerminals["UDR_Session"], resourceName.Input);
                WiringHelpers.WireTogether(Constant.Create(diagram, (short)(UdrClassValidation.IsIviClass(udrClass) ? 1 : 0) /*Is Class*/, NITypes.Int16).OutputTerminal,
                                           isClass.Input);
                // The pointer parameter needs an input value, so a zero constant seeds it and the
                // output side carries the driver session.
                WiringHelpers.WireTogether(Constant.Create(diagram, 0u, NITypes.UInt32).OutputTerminal, driverSession.Input); // Driver Session
                // Replacing the entry means the property call wired later reads the UInt32 driver
                // session instead of the resource name string.
                methodInputTerminals["UDR_Session"] = driverSession.Output; // input terminal replaced for UdrSession is now the driver session output.

            }

            if (methodInputTerminals.ContainsKey("UDR_PropertyValue in") && methodInputTerminals.ContainsKey("Argument_Length"))
            {
                // Only string property values take this path; values of any other type keep their
                // wired input unchanged.
                if (methodInputTerminals["UDR_PropertyValue in"].DataType == NITypes.String)
                {
                    var diagram = methodInputTerminals["Argument_Length"].ParentDiagram;
                    // Inputs of this call are wired by identifier from the dictionary, so each
                    // input identifier of methodType must already have an entry or the indexer
                    // throws.
                    var methodCallNode = MethodCall.CreateWithErrorTerminals(diagram, methodType, methodName.CreateCompilableDefinitionName());
                    // Wire to Diagram
                    methodCallNode.InputTerminals.ForEach(terminal => { WiringHelpers.WireTogether(methodInputTerminals[terminal.Identifier], terminal); });
                    // Error out replaces "#ei" so the next call is chained after this one's error,
                    // and the "return" output replaces "Argument_Length".
                    methodCallNode.OutputTerminals.ForEach(terminal =>
                    {
                        switch (terminal.Identifier)
                        {
                            case "#eo":
                                methodInputTerminals["#ei"] = terminal;
                                break;
                            case "return":
                                methodInputTerminals["Argument_Length"] = terminal;
                                break;
                        }
                    });
                    // Terminal marked on in the node
                    methodInputTerminals["UDR_PropertyValue in"] = CreateStringWithSpecificLength(methodInputTerminals["Argument_Length"], diagram); // input terminal replaced for UdrPropertyValue is now a string of the specified length.
                }
            }
        }
        /// <summary>
        /// Builds a one-dimensional U8 array of the wired length filled with the default byte 0 and
        /// converts it to a string; a length of 4 gives a four-character string of zero bytes.
        /// </summary>
        private Terminal CreateStringWithSpecificLength(Terminal length, Diagram diagram)
        {
            var initializeArrayNode = InitializeArrayNode.Create(diagram, 1);
            WiringHelpers.WireTogether(length, initializeArrayNode.GetDimensionSizeTerminal(0));
            WiringHelpers.WireTogether(Constant.CreateConstantWithDefaultValue(diagram, NITypes.UInt8).OutputTerminal,
                                       initializeArrayNode.ValueInTerminal);
            var primitive = ByteArrayToStringPrimitive.Create(diagram);
            WiringHelpers.WireTogether(initializeArrayNode.ArrayOutTerminal, primitive.ByteArrayInTerminal);
            return primitive.StringOutTerminal;
        }
    }
}

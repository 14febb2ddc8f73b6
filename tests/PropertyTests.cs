/*
 * Checks the wiring that the property and reference commands add around a native accessor call.
 * PropertyCommand.Compile builds a diagram for one property of an IVI type with a given value
 * type. The tests follow wires between the session lookup, an optional length call, the accessor
 * and a case structure that fetches the driver error. ReferenceCommand.Compile is checked for
 * whether it puts a refnum-to-session conversion in front of the reference terminal.
 */
using System.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation;
using IviPluginExample;
using Xunit;

namespace IviPlugin.Tests
{
    public class PropertyTests
    {
        private static readonly Host TheHost = Host.Compose();

        /// <summary>
        /// Each helper uses Single(), so a lookup fails the test when the identifier or function
        /// name is missing or appears more than once.
        /// </summary>
        private static Terminal Input(Node node, string identifier) => node.InputTerminals.Single(t => t.Identifier == identifier);

        private static Terminal Output(Node node, string identifier) => node.OutputTerminals.Single(t => t.Identifier == identifier);

        private static MethodCall NativeCall(Diagram diagram, string name) => diagram.Nodes.OfType<MethodCall>().Single(c => c.MethodType.GetName() == name);

        /// <summary>
        /// For a String property the accessor needs a sized buffer. A second call with the
        /// accessor's name returns the length, which both sizes an initialized byte array and is
        /// passed as Argument_Length. That array is turned into a string for the value input. Both
        /// calls take their session from the lookup. The length call's error out feeds the
        /// accessor's error in, so the length call comes before the accessor.
        /// </summary>
        [Fact]
        public void PreambleResolvesSessionAndSizesStringBuffer()
        {
            CompiledProperty compiled = PropertyCommand.Compile(TheHost, Host.ParseType("IviDmm"), "Range", NITypes.String);
            Diagram diagram = compiled.Diagram;
            MethodCall accessor = compiled.Accessor;
            MethodCall lookup = NativeCall(diagram, "IviLv_GetDriverSessionByName");
            // The length call shares the accessor's Name, so it is told apart only by identity;
            // calls with no Name are skipped.
            MethodCall lengthCall = diagram.Nodes.OfType<MethodCall>().Single(c => c != accessor && c.Name != null && c.Name.Name == accessor.Name.Name);
            var toString = diagram.Nodes.OfType<ByteArrayToStringPrimitive>().Single();
            var initialize = diagram.Nodes.OfType<InitializeArrayNode>().Single();

            Assert.Same(Output(lookup, "driver session"), Input(accessor, "UDR_Session").ConnectedTerminal);
            Assert.Same(Output(lookup, "driver session"), Input(lengthCall, "UDR_Session").ConnectedTerminal);
            Assert.Same(Output(lengthCall, "return"), Input(accessor, "Argument_Length").ConnectedTerminal);
            Assert.Same(lengthCall.ErrorOutTerminal, accessor.ErrorInTerminal.ConnectedTerminal);
            Assert.Same(toString.StringOutTerminal, Input(accessor, "UDR_PropertyValue in").ConnectedTerminal);
            Assert.Same(initialize.ArrayOutTerminal, toString.ByteArrayInTerminal.ConnectedTerminal);
            Assert.Same(Output(lengthCall, "return"), initialize.GetDimensionSizeTerminal(0).ConnectedTerminal);
            // Resolving a session for the IviDmm class type passes 1 as is class.
            var isClass = (Constant)Input(lookup, "is class").ConnectedTerminal.ParentNode;
            Assert.Equal((short)1, isClass.Value);
        }

        /// <summary>
        /// A non-string value needs no buffer. Exactly one call has a Name, no array is
        /// initialized, and the value input is a constant of the property's type, Int32 here. The
        /// accessor's error in comes from a constant instead of from a length call.
        /// </summary>
        [Fact]
        public void PreambleMakesNoLengthCallForNonStringProperty()
        {
            CompiledProperty compiled = PropertyCommand.Compile(TheHost, Host.ParseType("IviDmm"), "Range", NITypes.Int32);
            Diagram diagram = compiled.Diagram;
            MethodCall lookup = NativeCall(diagram, "IviLv_GetDriverSessionByName");

            Assert.Single(diagram.Nodes.OfType<MethodCall>(), c => c.Name != null);
            Assert.Empty(diagram.Nodes.OfType<InitializeArrayNode>());
            Assert.Same(Output(lookup, "driver session"), Input(compiled.Accessor, "UDR_Session").ConnectedTerminal);
            var value = (Constant)Input(compiled.Accessor, "UDR_PropertyValue in").ConnectedTerminal.ParentNode;
            Assert.Equal(NITypes.Int32, value.DataType);
            Assert.IsType<Constant>(compiled.Accessor.ErrorInTerminal.ConnectedTerminal.ParentNode);
        }

        /// <summary>
        /// The accessor's error out drives the case selector. The true frame calls
        /// IviLv_DriverGetError with 0 for is class and with the session that passed through the
        /// accessor. The false frame holds nothing but an empty string constant.
        /// </summary>
        [Fact]
        public void PostambleLooksUpDriverErrorOnlyOnError()
        {
            CompiledProperty compiled = PropertyCommand.Compile(TheHost, Host.ParseType("Ag34401:IviDmm"), "Range", NITypes.Int32);
            Diagram diagram = compiled.Diagram;
            MethodCall accessor = compiled.Accessor;
            CaseStructure structure = diagram.Nodes.OfType<CaseStructure>().Single();
            // Frames are located by selector value rather than by position, so the test does not
            // depend on the order of the frames.
            int errorFrame = structure.Selector.GetDiagramIndexForValue(true);
            int noErrorFrame = structure.Selector.GetDiagramIndexForValue(false);

            Assert.Same(accessor.ErrorOutTerminal, structure.Terminals.Single(t => t.Identifier == "selector").ConnectedTerminal);
            MethodCall getError = NativeCall(structure.Diagrams[errorFrame], "IviLv_DriverGetError");
            Assert.Same(Output(accessor, "UDR_Session"), TestDiagrams.Outside(Input(getError, "name").ConnectedTerminal).ConnectedTerminal);
            Assert.Equal((short)0, ((Constant)Input(getError, "is class").ConnectedTerminal.ParentNode).Value);
            Assert.Equal("", ((Constant)structure.Diagrams[noErrorFrame].Nodes.Single()).Value);

            // The rewritten error, not the accessor's, is what the property node gives out.
            var errorOut = diagram.Nodes.OfType<Indicator>().Single(i => i.InputTerminal.DataType == NITypes.Error);
            // The error indicator is fed by a PropertyNode that takes the accessor's error out as
            // its instance. That node's first item is chosen by a SelectPrimitive.
            var writer = (PropertyNode)errorOut.InputTerminal.ConnectedTerminal.ParentNode;
            Assert.Same(writer.InstanceOutTerminal, errorOut.InputTerminal.ConnectedTerminal);
            Assert.Same(accessor.ErrorOutTerminal, writer.InstanceInTerminal.ConnectedTerminal);
            Assert.IsType<SelectPrimitive>(writer.PropertyItems[0].Terminal.ConnectedTerminal.ParentNode);
        }

        /// <summary>
        /// For an IVI class refnum the reference terminal is fed by the conversion node's session
        /// handle output. The conversion's session input is a constant of the refnum type, and the
        /// conversion compiles with no error messages.
        /// </summary>
        [Fact]
        public void ReferencePreambleInsertsConversionForIviRefnum()
        {
            CompiledReference compiled = ReferenceCommand.Compile(TheHost, new HostCompiler(TheHost), Host.ParseType("IviDmm"));
            var conversion = compiled.Diagram.Nodes.OfType<IviRefnumToSessionNodeDfirPlugin>().Single();

            Assert.Same(conversion.IviSessionHandleTerminal, compiled.ReferenceTerminal.ConnectedTerminal);
            Assert.IsType<Constant>(conversion.IviSessionTerminal.ConnectedTerminal.ParentNode);
            Assert.Equal(Host.ParseType("IviDmm"), conversion.IviSessionTerminal.DataType);
            Assert.DoesNotContain(conversion.Terminals.SelectMany(t => t.Messages), m => m.IsError);
        }

        /// <summary>
        /// A tag:IviDmm type still runs the preamble, which is listed in Preambles, but it gets no
        /// conversion node: the reference terminal is fed straight from a constant.
        /// </summary>
        [Fact]
        public void ReferencePreambleLeavesIviTagAlone()
        {
            CompiledReference compiled = ReferenceCommand.Compile(TheHost, new HostCompiler(TheHost), Host.ParseType("tag:IviDmm"));

            Assert.Contains(nameof(IviNativeMethodCallReferenceTerminalPreamble), compiled.Preambles);
            Assert.Empty(compiled.Diagram.Nodes.OfType<IviRefnumToSessionNodeDfirPlugin>());
            Assert.IsType<Constant>(compiled.ReferenceTerminal.ConnectedTerminal.ParentNode);
        }
    }
}

/*
 * Checks how the upcast and downcast nodes compile. Each test compiles one node from a list of
 * terminal-to-type pairs through the shared TestDiagrams helpers. It then finds the native call in
 * the result and follows that call's wires back to the node's own terminals. The passing cases
 * check which terminal feeds each call parameter, the output type and the no-error constant. The
 * failing cases check which message lands on which terminal, and that no decomposition is
 * produced.
 */
using System.Linq;
using NationalInstruments.CommonModel;
using NationalInstruments.DataValues;
using NationalInstruments.Dfir;
using IviPluginExample;
using Xunit;
using static IviPlugin.Tests.TestDiagrams;

namespace IviPlugin.Tests
{
    public class CastTests
    {
        /// <summary>
        /// The specific refnum feeds both the name input and the specific refobj input, while the
        /// class refobj input comes from the Type terminal. The IviClassRefnum output takes the
        /// type wired to Type, here IviDmm, not the driver-qualified Ag34401:IviDmm.
        /// </summary>
        [Fact]
        public void UpcastPassesTheSpecificRefnumAndGivesTheClassRefnum()
        {
            var compiled = Compile("IviUpcastNode", "IviSpecificRefnum=Ag34401:IviDmm", "Type=IviDmm");
            var call = Call(compiled, "IviLv_Upcast");
            Terminal specific = Associated(compiled, "IviSpecificRefnum").Single();
            Assert.Same(specific, Outside(Input(call, "name").ConnectedTerminal));
            Assert.Same(specific, Outside(Input(call, "specific refobj").ConnectedTerminal));
            Assert.Same(Associated(compiled, "Type").Single(), Outside(Input(call, "class refobj").ConnectedTerminal));
            Assert.Same(Associated(compiled, "IviClassRefnum").Single(), Outside(Output(call, "class refobj").Sinks.Single()));
            Assert.Equal(Host.ParseType("IviDmm"), compiled.DfirNode.Terminals.Single(t => t.Identifier == "IviClassRefnum").DataType);
            Assert.Equal(DataServices.CreateErrorCluster(false, 0, string.Empty), NoErrorConstant(compiled).Value);
        }

        /// <summary>
        /// For a downcast the driver prefix is taken from the wired specific type, so
        /// Type=Ag34401:IviDmm puts the constant Ag34401 on the target prefix input. The class
        /// refnum now plays the part the specific refnum played in the upcast.
        /// </summary>
        [Fact]
        public void DowncastTargetsThePrefixOfTheSpecificRefnum()
        {
            var compiled = Compile("IviDowncastNode", "IviClassRefnum=IviDmm", "Type=Ag34401:IviDmm");
            var call = Call(compiled, "IviLv_Downcast");
            Assert.Equal("Ag34401", WiredConstant(Input(call, "target prefix")));
            Terminal classRefnum = Associated(compiled, "IviClassRefnum").Single();
            Assert.Same(classRefnum, Outside(Input(call, "name").ConnectedTerminal));
            Assert.Same(classRefnum, Outside(Input(call, "class refobj").ConnectedTerminal));
            Assert.Same(Associated(compiled, "Type").Single(), Outside(Input(call, "specific refobj").ConnectedTerminal));
            Assert.Same(Associated(compiled, "IviSpecificRefnum").Single(), Outside(Output(call, "specific refobj").Sinks.Single()));
            Assert.Equal(DataServices.CreateErrorCluster(false, 0, string.Empty), NoErrorConstant(compiled).Value);
        }

        /// <summary>
        /// An IviDmm refnum paired with an IviScope type, in either direction, is a class mismatch.
        /// The message sits on the Type terminal, needs action from the user and carries the
        /// plug-in's own key rather than a built-in category.
        /// </summary>
        [Theory]
        [InlineData("IviUpcastNode", "IviSpecificRefnum=Ag34401:IviDmm", "Type=IviScope", "IviUpcastTypeIncompatibleError")]
        [InlineData("IviDowncastNode", "IviClassRefnum=IviDmm", "Type=Ag34401:IviScope", "IviDowncastTypeIncompatibleError")]
        public void AnIncompatiblePairStopsTheCompileWithThePluginsMessage(string node, string refnum, string type, string key)
        {
            var compiled = Compile(node, refnum, type);
            var message = compiled.DfirNode.Terminals.Single(t => t.Identifier == "Type").Messages.Single();
            Assert.Equal(MessageSeverity.ActionRequired, message.Severity);
            Assert.Equal(key, message.Descriptor.MessageKey);
            // The text is resolved from the message through a HostCompiler, so this checks that
            // the key maps to the plug-in's wording.
            string text = new HostCompiler(SharedHost).GetMessageText(message);
            Assert.StartsWith("The type wired to the type input must be", text);
            Assert.Null(compiled.Decomposition);
        }

        /// <summary>
        /// Here the refnum itself is of the wrong kind, rather than the pair being mismatched: a
        /// VISA refnum on the upcast, or a driver-specific refnum on the downcast's class input.
        /// Either gives a built-in type conflict on the first terminal instead of the plug-in's
        /// message.
        /// </summary>
        [Theory]
        [InlineData("IviUpcastNode", "IviSpecificRefnum=Visa.Instr", "Type=IviDmm")]
        [InlineData("IviDowncastNode", "IviClassRefnum=Ag34401:IviDmm", "Type=Ag34401:IviDmm")]
        public void ARefnumOfTheWrongKindIsATypeConflict(string node, string refnum, string type)
        {
            var compiled = Compile(node, refnum, type);
            Assert.Equal(BuiltInMessageCategory.TypeConflict, compiled.DfirNode.Terminals[0].Messages.Single().Category);
            Assert.Null(compiled.Decomposition);
        }

        /// <summary>
        /// Leaving Type unwired is an error on that terminal, and like every failing case in this
        /// class it leaves Decomposition null.
        /// </summary>
        [Fact]
        public void AnUnwiredTypeStopsTheCompile()
        {
            var compiled = Compile("IviUpcastNode", "IviSpecificRefnum=Ag34401:IviDmm");
            Assert.True(compiled.DfirNode.Terminals.Single(t => t.Identifier == "Type").Messages.Single().IsError);
            Assert.Null(compiled.Decomposition);
        }
    }
}

/*
 * Checks how the session nodes decompose into calls on the native layer. For each node the test
 * compiles a small diagram, finds the MethodCall by its function name, and traces the constants
 * and wires on its parameters back to the node's terminals. The last two tests show that a wrong
 * or unwired session type leaves an error message on a terminal and no decomposition at all.
 */
using System.Linq;
using NationalInstruments.CommonModel;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.Dfir;
using Xunit;
using IviPluginExample;
using static IviPlugin.Tests.TestDiagrams;

namespace IviPlugin.Tests
{
    public class CompileTests
    {
        /// <summary>
        /// The session class comes from the type wired to IviSessionIn. IviDmm yields the constant
        /// Ivi as type name, IviDmm as class name and 1 for is class, and the same type is given to
        /// IviSessionOut. The error in terminal ends at a PropertyNode, not at the call.
        /// </summary>
        [Fact]
        public void NewSessionCallsTheLayerWithTheSessionTypeNames()
        {
            var compiled = Compile("IviNewSessionNode", "ResourceName=String", "IviSessionHandle=UInt32", "IviSessionIn=IviDmm", "error in=Error");
            var call = Call(compiled, "IviLv_NewSession");
            Assert.Equal("IviLvlayer.dll", call.MethodType.GetLibraryName());
            Assert.Equal(System.Runtime.InteropServices.CallingConvention.StdCall, call.MethodType.GetCallingConvention());
            Assert.Equal("Ivi", WiredConstant(Input(call, "type name")));
            Assert.Equal("IviDmm", WiredConstant(Input(call, "class name")));
            Assert.Equal((short)1, WiredConstant(Input(call, "is class")));
            Assert.Same(Outside(Input(call, "name").ConnectedTerminal), Associated(compiled, "ResourceName").Single());
            Assert.Same(Outside(Input(call, "driver session").ConnectedTerminal), Associated(compiled, "IviSessionHandle").Single());
            Assert.IsType<PropertyNode>(Associated(compiled, "error in").Single().ParentNode);
            Assert.Equal(Host.ParseType("IviDmm"), compiled.DfirNode.Terminals.Single(t => t.Identifier == "IviSessionOut").DataType);
        }

        /// <summary>
        /// This node has no error in terminal, so a no-error constant starts the error chain. The
        /// call's return code feeds both a not-equal-to-zero test and the frame that builds error
        /// out.
        /// </summary>
        [Fact]
        public void DeleteSessionPassesTheSessionNameAndTurnsTheCodeIntoErrorOut()
        {
            var compiled = Compile("IviDeleteSessionNode", "IviSession=Ag34401:IviDmm");
            var call = Call(compiled, "IviLv_DeleteSessionByName");
            Assert.Same(Outside(Input(call, "name").ConnectedTerminal), Associated(compiled, "IviSession").Single());
            Assert.Empty(Associated(compiled, "error in"));
            Assert.Equal(DataServices.CreateErrorCluster(false, 0, string.Empty), NoErrorConstant(compiled).Value);
            var getErrorMsg = Call(compiled, "IviLv_GetErrorMsg");
            Assert.Contains(Output(call, "return").Sinks, t => t.ParentNode is IsNotEqualTo0Primitive);
            // The error frame takes the code from its tunnel for the message, the code field and the status.
            Terminal code = Input(getErrorMsg, "errCode").ConnectedTerminal;
            Assert.Same(Output(call, "return"), Outside(code).ConnectedTerminal);
            // Single() fails if the frame holds anything other than exactly one PropertyNode, so
            // this line also pins down the frame's layout.
            var writer = getErrorMsg.ParentDiagram.Nodes.OfType<PropertyNode>().Single();
            Assert.Same(code, writer.PropertyItems[1].Terminal.ConnectedTerminal);
            Assert.Same(code, getErrorMsg.ParentDiagram.Nodes.OfType<IsLessThan0Primitive>().Single().InputTerminal.ConnectedTerminal);
        }

        /// <summary>
        /// The driver session is the third parameter, and its element type is a pointer. It is
        /// seeded with 0u, and the value written back through it becomes the UInt32
        /// IviSessionHandle output, fed from the name wired to IviSession.
        /// </summary>
        [Fact]
        public void RefnumToSessionGivesTheDriverSessionAsUInt32()
        {
            var compiled = Compile("IviRefnumToSessionNode", "IviSession=IviDmm", "IviSessionHandle=UInt32");
            var call = Call(compiled, "IviLv_GetDriverSessionByName");
            Assert.True(call.MethodType.GetParameters().ElementAt(2).GetElementType().IsPointer());
            Assert.Equal(0u, WiredConstant(Input(call, "driver session")));
            Assert.Equal((short)1, WiredConstant(Input(call, "is class")));
            Assert.Same(Outside(Input(call, "name").ConnectedTerminal), Associated(compiled, "IviSession").Single());
            Assert.Same(Outside(Output(call, "driver session").Sinks.Single()), Associated(compiled, "IviSessionHandle").Single());
            Assert.Equal(NITypes.UInt32, compiled.DfirNode.Terminals.Single(t => t.Identifier == "IviSessionHandle").DataType);
        }

        /// <summary>
        /// A String on IviSession is not a refnum, so the first terminal gets a type conflict that
        /// counts as an error, and compiling stops before any decomposition.
        /// </summary>
        [Fact]
        public void AStringOnTheSessionIsATypeConflictAndStopsTheCompile()
        {
            var compiled = Compile("IviRefnumToSessionNode", "IviSession=String");
            var message = compiled.DfirNode.Terminals[0].Messages.Single();
            Assert.Equal(BuiltInMessageCategory.TypeConflict, message.Category);
            Assert.True(message.IsError);
            Assert.Null(compiled.Decomposition);
        }

        /// <summary>
        /// With no session wired, IviSessionIn falls back to the type named IviDefault and
        /// IviSessionOut follows it. The unwired input is still an error, so no decomposition is
        /// made.
        /// </summary>
        [Fact]
        public void AnUnwiredSessionTakesTheIviDefaultTypeButStopsTheCompile()
        {
            var compiled = Compile("IviNewSessionNode", "ResourceName=String", "IviSessionHandle=UInt32");
            var sessionIn = compiled.DfirNode.Terminals.Single(t => t.Identifier == "IviSessionIn");
            Assert.Equal("IviDefault", sessionIn.DataType.GetName());
            Assert.Equal(sessionIn.DataType, compiled.DfirNode.Terminals.Single(t => t.Identifier == "IviSessionOut").DataType);
            Assert.True(sessionIn.Messages.Single().IsError);
            Assert.Null(compiled.Decomposition);
        }
    }
}

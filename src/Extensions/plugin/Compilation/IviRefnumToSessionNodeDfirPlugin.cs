/*
 * Defines a plugin dataflow node that turns an IVI refnum into a UInt32 driver session handle,
 * with error in and error out. During type propagation, the session input takes the type of a
 * connected IVI refnum, reports a type conflict for any other type, or falls back to RefnumType
 * when nothing is wired. After semantic analysis, DecomposeAsync replaces the node with a case
 * structure selected by the incoming error status. One frame passes the error and a zero handle
 * straight through; the other calls the native IviLv_GetDriverSessionByName and turns its return
 * code into the outgoing error. The terminal identifiers link the node's wires to the tunnels of
 * that structure.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using NationalInstruments.Compiler.SemanticAnalysis;
using NationalInstruments.Core;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.VI;
using NationalInstruments.VI.Dfir;
using NationalInstruments.VI.SemanticAnalysis;
using NationalInstruments.Dfir;
using NationalInstruments.CommonModel;
using NationalInstruments.VI.DependencyCollection;
using DecomposeStrategy = NationalInstruments.Dfir.Plugin.DecomposeStrategy;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// GetTerminalInfo fixes the terminal order, and the four accessor properties read terminals by
    /// position. Reordering that list would make each accessor return the wrong terminal.
    /// </summary>
    public sealed class IviRefnumToSessionNodeDfirPlugin : PluginNode
    {
        /// <summary>
        /// These names are given to the four terminals in GetTerminalInfo. DecomposeAsync also
        /// passes three of them to AssociateTerminalByIdentifier, so they must match in both
        /// places.
        /// </summary>
        internal static string IviSessionTerminalIdentifier = "IviSession";
        internal static string ErrorInTerminalIdentifier = "error in";
        internal static string IviSessionHandleTerminalIdentifier = "IviSessionHandle";
        internal static string ErrorOutTerminalIdentifier = "error out";

        /// <summary>
        /// Stays null until a constructor receives dependencies. Each node keeps its own list, made
        /// with ToList.
        /// </summary>
        private IReadOnlyList<DfirDependency> _dependencies;

        /// <summary>
        /// Void until set. It becomes the session terminal's type only when that terminal is
        /// unwired during type propagation.
        /// </summary>
        private NIType _refnumType = NITypes.Void;

        /// <summary>
        /// Returns the Driver Refnum Terminal.
        /// </summary>
        public Terminal IviSessionTerminal => Terminals.ElementAt(0);

        /// <summary>
        /// Returns the Error In Terminal.
        /// </summary>
        public Terminal ErrorInTerminal => Terminals.ElementAt(1);

        /// <summary>
        /// Returns the Driver Handle Terminal.
        /// </summary>
        public Terminal IviSessionHandleTerminal => Terminals.ElementAt(2);

        /// <summary>
        /// Returns the Error Out Terminal.
        /// </summary>
        public Terminal ErrorOutTerminal => Terminals.ElementAt(3);

        /// <summary>
        /// Gets and sets the data type of a Refnum.
        /// </summary>
        public NIType RefnumType
        {
            get => _refnumType;
            set => _refnumType = value;
        }

        /// <inheritdoc />
        public override IEnumerable<DfirDependency> Dependencies
        {
            get
            {
                // A null list reads as no dependencies, so this property never returns null.
                return _dependencies ?? Enumerable.Empty<DfirDependency>();
            }
        }

        /// <inheritdoc />
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode)
            : base(parentNode, GetTerminalInfo())
        {
        }

        /// <inheritdoc />
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode, NIType refnumType)
            : base(parentNode, GetTerminalInfo())
        {
            RefnumType = refnumType;
        }

        /// <inheritdoc />
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfo) : base(parentNode, terminalInfo)
        {
        }

        /// <inheritdoc />
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode, CommonPluginNodeInfo nodeInfo, IEnumerable<DfirDependency> dependencies) : base(parentNode, nodeInfo, dependencies)
        {
            // Stored as a new list, so later changes to the caller's sequence do not reach this
            // node.
            _dependencies = dependencies?.ToList();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="IviRefnumToSessionNodeDfirPlugin" /> class.
        /// </summary>
        /// <param name="parentNode">Node which will host the new node copy.</param>
        /// <param name="nodeToCopy"><see cref="IviRefnumToSessionNodeDfirPlugin" /> to copy.</param>
        /// <param name="nodeCopyInfo">A NodeCopyInfo containing information relevant to the copy.</param>
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode, IviRefnumToSessionNodeDfirPlugin nodeToCopy,
            NodeCopyInfo nodeCopyInfo)
            : base(parentNode, nodeToCopy, nodeCopyInfo)
        {
            // A null source leaves the defaults in place: RefnumType stays Void and there are no
            // dependencies.
            if (nodeToCopy is null)
                return;
            _refnumType = nodeToCopy._refnumType;
            // The copy gets its own list, so changes to one node's dependencies do not affect the
            // other.
            _dependencies = nodeToCopy._dependencies?.ToList();
        }

        /// <inheritdoc />
        public IviRefnumToSessionNodeDfirPlugin(Node parentNode,
            PluginNodeTerminalInfo terminalInfos,
            NIType refnumType,
            IEnumerable<DfirDependency> dependencies) :
            base(parentNode, terminalInfos, dependencies)
        {
            RefnumType = refnumType;
            _dependencies = dependencies?.ToList();
        }

        /// <summary>
        /// Uses the default terminals and leaves RefnumType Void, so an unwired session input
        /// propagates as Void.
        /// </summary>
        internal static IviRefnumToSessionNodeDfirPlugin Create(Diagram diagram)
        {
            return new IviRefnumToSessionNodeDfirPlugin(diagram, GetTerminalInfo());
        }

        /// <summary>
        /// dataType becomes RefnumType, the type the session terminal takes when nothing is wired
        /// to it.
        /// </summary>
        internal static IviRefnumToSessionNodeDfirPlugin Create(Diagram diagram, NIType dataType, IEnumerable<DfirDependency> dependencies)
        {
            return new IviRefnumToSessionNodeDfirPlugin(diagram, GetTerminalInfo(), dataType, dependencies);
        }

        /// <summary>
        /// Positions 0 to 3 of Terminals are session in, error in, handle out and error out. The
        /// session input starts as Void and gets its real type in DoTypePropagationAsync. The
        /// handle is a UInt32.
        /// </summary>
        private static PluginNodeTerminalInfo GetTerminalInfo()
        {
            CommonPluginNodeTerminalInfo refNumIn = new CommonPluginNodeTerminalInfo()
            {
                Name = IviSessionTerminalIdentifier,
                Direction = Direction.Input,
                DataType = NITypes.Void
            };
            CommonPluginNodeTerminalInfo errorIn = new CommonPluginNodeTerminalInfo()
            {
                Name = ErrorInTerminalIdentifier,
                Direction = Direction.Input,
                DataType = NITypes.Error
            };
            CommonPluginNodeTerminalInfo handleOut = new CommonPluginNodeTerminalInfo()
            {
                Name = IviSessionHandleTerminalIdentifier,
                Direction = Direction.Output,
                DataType = NITypes.UInt32
            };
            CommonPluginNodeTerminalInfo errorOut = new CommonPluginNodeTerminalInfo()
            {
                Name = ErrorOutTerminalIdentifier,
                Direction = Direction.Output,
                DataType = NITypes.Error
            };

            return new PluginNodeTerminalInfo(new List<CommonPluginNodeTerminalInfo>() { refNumIn, errorIn, handleOut, errorOut });
        }

        /// <inheritdoc />
        protected override Node CopyNodeInto(Node newParentNode, NodeCopyInfo copyInfo)
        {
            // Copying goes through the copy constructor, so RefnumType and the dependency list
            // travel with the node.
            return new IviRefnumToSessionNodeDfirPlugin(newParentNode, this, copyInfo);
        }

        /// <inheritdoc />
        public override DecomposeStrategy DecomposeWhen(ISemanticAnalysisTargetInfo targetInfo)
        {
            // The node is broken down once semantic analysis is done.
            return DecomposeStrategy.AfterSemanticAnalysis;
        }

        /// <inheritdoc />
        public override Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, CompileCancellationToken cancellationToken = default)
        {
            // A connected session input must carry an IVI refnum type. A matching type is pulled
            // onto the terminal. Any other type puts a type-conflict message on the terminal and
            // does not change its type.
            if (SemanticAnalysisTools.TestRequiredTerminalConnected(IviSessionTerminal))
            {
                if (UdrClassValidation.IsIviRefnumType(IviSessionTerminal.ConnectedTerminal.DataType))
                {
                    SemanticAnalysisTools.PullInputType(IviSessionTerminal);
                }
                else
                {
                    DfirMessageHelper.SetDfirMessage(IviSessionTerminal, TerminalUserMessages.CreateTypeConflictMessage(IviSessionTerminal.ConnectedTerminal.DataType, IviSessionTerminal.DataType));
                }
            }
            else
            {
                // With nothing wired, the type comes from RefnumType, which is Void unless a
                // constructor or the setter supplied one.
                IviSessionTerminal.DataType = RefnumType;
            }

            // The error and handle terminals are only recommended connections, unlike the session
            // input, which is required.
            SemanticAnalysisTools.TestRecommendedTerminalConnected(ErrorInTerminal);

            SemanticAnalysisTools.TestRecommendedTerminalConnected(ErrorOutTerminal);
            SemanticAnalysisTools.TestRecommendedTerminalConnected(IviSessionHandleTerminal);
            return AsyncHelpers.CompletedTask;
        }

        /// <inheritdoc />
        public override Task DecomposeAsync(Diagram diagram, DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo, CompileCancellationToken cancellationToken = default)
        {
            Diagram errorDiagram;
            Diagram callDiagram;
            // errorDiagram runs when an error is already present and only passes the error and handle
            // through. callDiagram calls the driver.
            CaseStructure structure = CompilationUtility.CreateBooleanCaseStructure(diagram, out errorDiagram, out callDiagram);

            // Error and handle each get an input tunnel and an output tunnel, so both frames can
            // route them.
            Tunnel errOutTunnel = structure.CreateTunnel(Direction.Output, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            Tunnel errInTunnel = structure.CreateTunnel(Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            Tunnel handleOutTunnel = structure.CreateTunnel(Direction.Output, TunnelMode.LastValue, IviSessionHandleTerminal.DataType, IviSessionHandleTerminal.DataType);
            Tunnel handleInTunnel = structure.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviSessionHandleTerminal.DataType, IviSessionHandleTerminal.DataType);

            Terminal errorStatus;
            // When error in is wired, null is passed to GetErrorStatus. When it is not wired, a
            // cluster bundled on this diagram is passed instead.
            if (ErrorInTerminal.IsConnected)
            {
                errorStatus = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, errInTunnel.GetOuterTerminal(), null);
            }
            else
            {
                Terminal errorCluster = CompilationUtility.BundleError(diagram, 0, string.Empty, 0);
                errorStatus = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, errInTunnel.GetOuterTerminal(), errorCluster);
            }

            WiringHelpers.WireTogether(errorStatus, structure.Selector.GetOuterTerminal(0), SourceModelIdSource.NoSourceModelId);

            // The node's error out wire is moved to the outer terminal of errOutTunnel. In
            // errorDiagram, the incoming error goes straight out unchanged.
            terminalAssociator.AssociateTerminalByIdentifier(ErrorOutTerminalIdentifier, errOutTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(errInTunnel.GetInnerTerminal(errorDiagram.Index), errOutTunnel.GetInnerTerminal(errorDiagram.Index), SourceModelIdSource.NoSourceModelId);

            terminalAssociator.AssociateTerminalByIdentifier(IviSessionHandleTerminalIdentifier, handleOutTunnel.GetOuterTerminal());
            // In errorDiagram the handle goes straight through as well, so on an incoming error,
            // handle out carries the zero fed into handleInTunnel.
            WiringHelpers.WireTogether(handleInTunnel.GetInnerTerminal(errorDiagram.Index), handleOutTunnel.GetInnerTerminal(errorDiagram.Index), SourceModelIdSource.NoSourceModelId);

            // The native signature has an Int32 result and three parameters in this order: name,
            // is class, driver session. The lookups by index below depend on that order.
            NativeMethodTypeBuilder builder = CompilationUtility.CreateIviLvMethodInfo("IviLv_GetDriverSessionByName");
            builder.ReturnType = NITypes.Int32;
            builder.AddParameter(NativeMethodParameterType.CString, "name");
            builder.AddParameter(NITypes.Int16, "is class");
            // As a pointer, this parameter has both an input terminal, which takes the starting
            // value, and an output terminal, which returns the value written by the driver.
            builder.AddParameter(NITypes.UInt32.MakePointer(), "driver session");
            NIType methodType = builder.CreateType();

            MethodCall methodCall = MethodCall.CreateNativeCallWithErrorTerminals(callDiagram, methodType);
            // The terminals are refreshed before GetTerminalInfo so that each parameter of methodType
            // has its own terminal to look up.
            methodCall.UpdateTerminals();

            TerminalInfo udrSessionTerminal = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(0));
            TerminalInfo isClassTerminal = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(1));
            TerminalInfo driverSessionTerminal = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(2));
            TerminalInfo returnTerminal = methodCall.GetTerminalInfo(methodType.GetReturnType());

            // The flag is fixed at decomposition from the propagated session type: 1 when
            // UdrClassValidation.IsIviClass accepts it, 0 otherwise.
            WiringHelpers.WireTogether(Constant.Create(callDiagram, (short)(UdrClassValidation.IsIviClass(IviSessionTerminal.DataType) ? 1 : 0), NITypes.Int16).OutputTerminal, isClassTerminal.Input, SourceModelIdSource.NoSourceModelId);

            // The same zero, through the handle tunnel, starts the pointer argument and feeds the
            // pass-through handle. Changing it changes both paths.
            Constant zeroConstant = Constant.Create(diagram, 0u, NITypes.UInt32);
            WiringHelpers.WireTogether(handleInTunnel.GetInnerTerminal(callDiagram.Index), driverSessionTerminal.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(zeroConstant.OutputTerminal, handleInTunnel.GetOuterTerminal(), SourceModelIdSource.NoSourceModelId);
            // The handle written by the call leaves through handleOutTunnel, so after a call,
            // handle out carries the driver's value and not the starting zero.
            WiringHelpers.WireTogether(handleOutTunnel.GetInnerTerminal(callDiagram.Index), driverSessionTerminal.Output, SourceModelIdSource.NoSourceModelId);

            // The refnum feeds the native "name" parameter through a tunnel.
            Tunnel sessionInTunnel = structure.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviSessionTerminal.DataType, IviSessionTerminal.DataType);
            // The node's session input wire moves to the outer terminal of the tunnel, which
            // delivers the refnum to the "name" parameter only inside callDiagram.
            terminalAssociator.AssociateTerminalByIdentifier(IviSessionTerminalIdentifier, sessionInTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(sessionInTunnel.GetInnerTerminal(callDiagram.Index), udrSessionTerminal.Input, SourceModelIdSource.NoSourceModelId);

            Terminal errorOut;
            // ScriptErrorCaseStructure takes the call's Int32 return code and the incoming error
            // inside callDiagram and produces errorOut. That is the only error leaving this frame.
            CompilationUtility.ScriptErrorCaseStructure(
                callDiagram,
                returnTerminal.Output,
                errInTunnel.GetInnerTerminal(callDiagram.Index),
                out errorOut);
            // The error leaving errOutTunnel therefore comes from the driver call's result in
            // callDiagram, or from the unchanged incoming error in errorDiagram.
            WiringHelpers.WireTogether(errorOut, errOutTunnel.GetInnerTerminal(callDiagram.Index), SourceModelIdSource.NoSourceModelId);

            return AsyncHelpers.CompletedTask;
        }
    }
}

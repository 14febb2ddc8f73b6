/*
 * Defines a compiler node that downcasts an IVI class reference to an IVI specific reference, with
 * error in and error out clusters. Type propagation checks the class reference and Type inputs
 * against each other and sets the output reference's type from the wired Type input, or from
 * RefnumType when it is unwired or rejected. After semantic analysis the node is decomposed into a
 * Boolean case structure selected by the incoming error status. One frame passes the error and a
 * default specific reference straight through. The other frame calls the native IviLv_Downcast
 * function and turns its Int32 result into the error out cluster.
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
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    public sealed class IviDowncastNodeDfirPlugin : PluginNode
    {
        /// <summary>
        /// Null when built with the terminal-info-only constructor; Dependencies then reports an
        /// empty sequence.
        /// </summary>
        private IReadOnlyList<DfirDependency> _dependencies;
        /// <summary>
        /// Starts as Void in every constructor and is used as the fallback type for the three
        /// reference terminals when their inputs are unwired or rejected.
        /// </summary>
        private NIType _refnumType;

        /// <summary>
        /// These names are also the identifiers DecomposeAsync uses to reattach outer wires to the
        /// tunnels that replace each terminal.
        /// </summary>
        internal static string IviClassRefnumTerminalIdentifier = "IviClassRefnum";
        internal static string TypeTerminalIdentifier = "Type";
        internal static string ErrorInTerminalIdentifier = "error in";
        internal static string IviSpecificRefnumTerminalIdentifier = "IviSpecificRefnum";
        internal static string ErrorOutTerminalIdentifier = "error out";

        public IviDowncastNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfo) : base(parentNode, terminalInfo)
        {
            _refnumType = NITypes.Void;
        }

        public IviDowncastNodeDfirPlugin(Node parentNode, CommonPluginNodeInfo nodeInfo, IEnumerable<DfirDependency> dependencies)
            : base(parentNode, nodeInfo, dependencies)
        {
            _refnumType = NITypes.Void;
            // ToList gives this node its own list, so later changes to the caller's sequence do
            // not alter Dependencies.
            _dependencies = dependencies?.ToList();
        }

        public IviDowncastNodeDfirPlugin(Node parentNode, IviDowncastNodeDfirPlugin nodeToCopy, NodeCopyInfo nodeCopyInfo)
            : base(parentNode, nodeToCopy, nodeCopyInfo)
        {
            _refnumType = NITypes.Void;
            if (nodeToCopy != null)
            {
                // A copy keeps the source's RefnumType and its own list of dependencies; a null
                // source leaves RefnumType at Void.
                _refnumType = nodeToCopy._refnumType;
                _dependencies = nodeToCopy._dependencies?.ToList();
            }
        }

        public IviDowncastNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfos, NIType refnumType, IEnumerable<DfirDependency> dependencies)
            : base(parentNode, terminalInfos, dependencies)
        {
            RefnumType = refnumType;
            _dependencies = dependencies?.ToList();
        }

        /// <summary>
        /// Without a data type, RefnumType stays Void, so unwired reference terminals propagate
        /// Void.
        /// </summary>
        internal static IviDowncastNodeDfirPlugin Create(Diagram diagram)
        {
            return new IviDowncastNodeDfirPlugin(diagram, GetTerminalInfo());
        }

        internal static IviDowncastNodeDfirPlugin Create(Diagram diagram, NIType dataType, IEnumerable<DfirDependency> dependencies)
        {
            return new IviDowncastNodeDfirPlugin(diagram, GetTerminalInfo(), dataType, dependencies);
        }

        private static PluginNodeTerminalInfo GetTerminalInfo()
        {
            // The list order fixes terminal positions 0 to 4, which the terminal accessors below
            // read by index. The Void reference types are replaced during type propagation.
            var terminalInfos = new List<CommonPluginNodeTerminalInfo>
            {
                new CommonPluginNodeTerminalInfo
                    {Name = IviClassRefnumTerminalIdentifier, Direction = Direction.Input, DataType = NITypes.Void },
                new CommonPluginNodeTerminalInfo
                    {Name = TypeTerminalIdentifier, Direction = Direction.Input, DataType = NITypes.Void},
                new CommonPluginNodeTerminalInfo
                    {Name = ErrorInTerminalIdentifier, Direction = Direction.Input, DataType = NITypes.Error},
                new CommonPluginNodeTerminalInfo
                    {Name = IviSpecificRefnumTerminalIdentifier, Direction = Direction.Output, DataType = NITypes.Void},
                new CommonPluginNodeTerminalInfo
                    {Name = ErrorOutTerminalIdentifier, Direction = Direction.Output, DataType = NITypes.Error},
            };
            return new PluginNodeTerminalInfo(terminalInfos);
        }

        /// <summary>
        /// Indexes 0 to 4 follow the order of the list in GetTerminalInfo; reordering that list
        /// without updating these breaks every accessor.
        /// </summary>
        public Terminal IviClassRefnumTerminal => Terminals.ElementAt(0);
        public Terminal TypeTerminal => Terminals.ElementAt(1);
        public Terminal ErrorInTerminal => Terminals.ElementAt(2);
        public Terminal IviSpecificRefnumTerminal => Terminals.ElementAt(3);
        public Terminal ErrorOutTerminal => Terminals.ElementAt(4);

        public NIType RefnumType
        {
            get { return _refnumType; }
            set { _refnumType = value; }
        }
        public override IEnumerable<DfirDependency> Dependencies => _dependencies ?? Enumerable.Empty<DfirDependency>();

        protected override Node CopyNodeInto(Node newParentNode, NodeCopyInfo copyInfo)
        {
            return new IviDowncastNodeDfirPlugin(newParentNode, this, copyInfo);
        }

        public override DecomposeStrategy DecomposeWhen(ISemanticAnalysisTargetInfo targetInfo)
        {
            // Decomposition waits until semantic analysis has settled terminal types, because
            // DecomposeAsync builds tunnels and constants from those types.
            return DecomposeStrategy.AfterSemanticAnalysis;
        }

        public override System.Threading.Tasks.Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, CompileCancellationToken cancellationToken)
        {
            // The class reference input is handled first, because the Type check below reads its
            // resolved DataType.
            if (SemanticAnalysisTools.TestRequiredTerminalConnected(IviClassRefnumTerminal))
            {
                var connectedTerminal = IviClassRefnumTerminal.ConnectedTerminal;
                if (UdrClassValidation.IsIviClass(connectedTerminal.DataType))
                {
                    // The type is only pulled when it differs, so an unchanged wire causes no type
                    // update.
                    if (!connectedTerminal.DataType.Equals(IviClassRefnumTerminal.DataType))
                        SemanticAnalysisTools.PullInputType(IviClassRefnumTerminal);
                }
                else
                {
                    // A non-class input gets a type-conflict message, but propagation does not
                    // stop; the Type input is still checked.
                    DfirMessageHelper.SetDfirMessage(IviClassRefnumTerminal, TerminalUserMessages.CreateTypeConflictMessage(connectedTerminal.DataType, IviClassRefnumTerminal.DataType));
                }
            }
            else
            {
                // With the class input unwired, all three reference terminals fall back to
                // RefnumType; a wired Type input below can still override the Type and output
                // terminals.
                IviClassRefnumTerminal.DataType = RefnumType;
                TypeTerminal.DataType = RefnumType;
                IviSpecificRefnumTerminal.DataType = RefnumType;
            }

            if (SemanticAnalysisTools.TestRequiredTerminalConnected(TypeTerminal))
            {
                var connectedTerminal = TypeTerminal.ConnectedTerminal;
                // Example: with the class input unwired, any IVI specific type is accepted; with
                // it wired, the specific type must also implement that class, or the else branch
                // rejects it.
                if (UdrClassValidation.IsIviSpecific(connectedTerminal.DataType) && (!IviClassRefnumTerminal.IsConnected || UdrClassValidation.IsSpecificImplementsClass(IviClassRefnumTerminal.DataType, connectedTerminal.DataType)))
                {
                    if (!connectedTerminal.DataType.Equals(TypeTerminal.DataType))
                    {
                        SemanticAnalysisTools.PullInputType(TypeTerminal);
                        // The output reference always takes the accepted Type input's type, so the
                        // downcast result matches the requested specific type.
                        IviSpecificRefnumTerminal.DataType = TypeTerminal.DataType;
                    }
                }
                else
                {
                    // On an incompatible Type input the terminals are reset to RefnumType and a
                    // wire-breaking message that requires action is set on the Type terminal.
                    TypeTerminal.DataType = RefnumType;
                    IviSpecificRefnumTerminal.DataType = RefnumType;
                    DfirMessageHelper.SetDfirMessage(TypeTerminal, MessageSeverity.ActionRequired,
                            BuiltInMessageCategory.WireBreaking, IviDfirPluginErrorMessage.IviDowncastTypeIncompatibleError);
                }
            }
            else
            {
                // An unwired Type input leaves the output at RefnumType, which is Void unless a
                // data type was supplied at creation.
                TypeTerminal.DataType = RefnumType;
                IviSpecificRefnumTerminal.DataType = RefnumType;
            }

            // Leaving the output unwired is flagged as recommended rather than required, so it
            // does not break the node.
            SemanticAnalysisTools.TestRecommendedTerminalConnected(IviSpecificRefnumTerminal);

            return NationalInstruments.Core.AsyncHelpers.CompletedTask;
        }

        public override System.Threading.Tasks.Task DecomposeAsync(Diagram diagram, DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo, CompileCancellationToken cancellationToken)
        {
            // The selector is driven by the error status computed below. The true frame forwards
            // the error without calling the native function; the false frame performs the call.
            var caseStructure = CompilationUtility.CreateBooleanCaseStructure(diagram, out Diagram trueDiagram, out Diagram falseDiagram);
            var errOutTunnel = caseStructure.CreateTunnel(Direction.Output, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            var errInTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            // Both specific-reference tunnels use the output terminal's propagated type, so the
            // call's in-out parameter and the passthrough value agree.
            var iviSpecificTypeOutTunnel = caseStructure.CreateTunnel(Direction.Output, TunnelMode.LastValue, IviSpecificRefnumTerminal.DataType, IviSpecificRefnumTerminal.DataType);
            var iviSpecificTypeInTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviSpecificRefnumTerminal.DataType, IviSpecificRefnumTerminal.DataType);

            //Setup the diagram constants
            Terminal errorTerminal;
            if (ErrorInTerminal.IsConnected)
            {
                errorTerminal = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, errInTunnel.GetOuterTerminal());
            }
            else
            {
                // With error in unwired, a cluster built from error 0, an empty source and code 0
                // is given to GetErrorStatus.
                var defaultErrorTerminal = CompilationUtility.BundleError(diagram, error: 0, source: string.Empty, code: 0);
                errorTerminal = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, errInTunnel.GetOuterTerminal(), defaultErrorTerminal);
            }
            //Wire the status to the case structure
            WiringHelpers.WireTogether(errorTerminal, caseStructure.Selector.GetOuterTerminal(0), SourceModelIdSource.NoSourceModelId);
            // Wire the Output Error Cluster
            terminalAssociator.AssociateTerminalByIdentifier(ErrorOutTerminalIdentifier, errOutTunnel.GetOuterTerminal());
            // Wire the error out tunnel to the error in tunnel on the true case
            WiringHelpers.WireTogether(errInTunnel.GetInnerTerminal(trueDiagram.Index), errOutTunnel.GetInnerTerminal(trueDiagram.Index), SourceModelIdSource.NoSourceModelId);

            terminalAssociator.AssociateTerminalByIdentifier(IviSpecificRefnumTerminalIdentifier, iviSpecificTypeOutTunnel.GetOuterTerminal());
            // In the true frame the specific reference output receives whatever enters the in
            // tunnel, which is the default constant wired at the outer diagram below.
            WiringHelpers.WireTogether(iviSpecificTypeOutTunnel.GetInnerTerminal(trueDiagram.Index), iviSpecificTypeInTunnel.GetInnerTerminal(trueDiagram.Index), SourceModelIdSource.NoSourceModelId);

            //Build the call node for the downcast method
            NativeMethodTypeBuilder builder = CompilationUtility.CreateIviLvMethodInfo("IviLv_Downcast");
            builder.ReturnType = NITypes.Int32;
            builder.AddParameter(NativeMethodParameterType.CString, "name");
            builder.AddParameter(NativeMethodParameterType.CString, "target prefix");
            builder.AddParameter(NativeMethodParameterType.AdaptToTypePointerToHandle, "class refobj");
            builder.AddParameter(NativeMethodParameterType.AdaptToTypePointerToHandle, "specific refobj");
            var methodType = builder.CreateType();
            // The call lives only in the false frame, so it runs only when the selector is false.
            var methodCall = MethodCall.CreateNativeCallWithErrorTerminals(falseDiagram, methodType);
            // Terminals are refreshed from the method type before the terminal infos are looked up
            // below.
            methodCall.UpdateTerminals();

            //Wire the necessary inputs to the method and correctly set up the associations
            var resultTerminalInfo = methodCall.GetTerminalInfo(methodType.GetReturnType());
            // Parameter indexes 0 to 3 follow the AddParameter order above: name, target prefix,
            // class refobj, specific refobj.
            var nameTerminalInfo = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(0));
            var targetPrefixInputTerminalInfo = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(1));
            var classRefInputTerminalInfo = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(2));
            var specificRefTerminalInfo = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(3));
            // The class reference input enters through one tunnel that feeds both the name
            // parameter and the class refobj parameter below.
            var iviClassRefnumInTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviClassRefnumTerminal.DataType, IviClassRefnumTerminal.DataType);
            // Outer wires that fed the node's class reference terminal now attach to this tunnel.
            terminalAssociator.AssociateTerminalByIdentifier(IviClassRefnumTerminalIdentifier, iviClassRefnumInTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(iviClassRefnumInTunnel.GetInnerTerminal(falseDiagram.Index), nameTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);
            // The target prefix passed to the call is the UDR class recorded on the output
            // reference type.
            var targetPrefixConstant = Constant.Create(falseDiagram, RefnumAttributes.GetRefnumUdrClass(IviSpecificRefnumTerminal.DataType) , NITypes.String);
            WiringHelpers.WireTogether(targetPrefixConstant.OutputTerminal, targetPrefixInputTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);
            WiringHelpers.WireTogether(iviClassRefnumInTunnel.GetInnerTerminal(falseDiagram.Index), classRefInputTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);
            // This constant sits on the outer diagram and reaches the output only through the true
            // frame's passthrough.
            var defaultSpecificRefConstant = Constant.Create(diagram, IviSpecificRefnumTerminal.DataType.CreateDefaultValue(), IviSpecificRefnumTerminal.DataType);
            WiringHelpers.WireTogether(defaultSpecificRefConstant.OutputTerminal, iviSpecificTypeInTunnel.GetOuterTerminal(), SourceModelIdSource.NoSourceModelId);
            // In the false frame the output tunnel takes the output side of the specific refobj
            // parameter, so a successful call supplies the downcast reference.
            WiringHelpers.WireTogether(iviSpecificTypeOutTunnel.GetInnerTerminal(falseDiagram.Index), specificRefTerminalInfo.Output, SourceModelIdSource.NoSourceModelId);
            // The specific refobj parameter is in-out: the Type input feeds its input side through
            // a tunnel and its output side leaves through the specific reference output tunnel.
            var typeInTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, TypeTerminal.DataType, TypeTerminal.DataType);
            terminalAssociator.AssociateTerminalByIdentifier(TypeTerminalIdentifier, typeInTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(typeInTunnel.GetInnerTerminal(falseDiagram.Index), specificRefTerminalInfo.Input, SourceModelIdSource.NoSourceModelId);

            //Script the error case structure
            CompilationUtility.ScriptErrorCaseStructure(falseDiagram, resultTerminalInfo.Output, errInTunnel.GetInnerTerminal(falseDiagram.Index), out Terminal errorOut);
            WiringHelpers.WireTogether(errorOut, errOutTunnel.GetInnerTerminal(falseDiagram.Index), SourceModelIdSource.NoSourceModelId);


            return NationalInstruments.Core.AsyncHelpers.CompletedTask;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Compiler;
using NationalInstruments.Compiler.SemanticAnalysis;
using NationalInstruments.CommonModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Ivi.LabVIEW.Common;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// DfirNode for Ivi Delete Session
    /// </summary>
    public sealed class IviDeleteSessionNodeDfirPlugin : PluginNode
    {

        /// <summary>
        /// These names must match the identifiers used with AssociateTerminalByIdentifier in
        /// DecomposeAsync, or the node's terminals will not link to the decomposed diagram.
        /// </summary>
        internal static string IviSessionTerminalIdentifier = "IviSession";

        internal static string ErrorInTerminalIdentifier = "error in";
        internal static string ErrorOutTerminalIdentifier = "error out";

        private IReadOnlyList<DfirDependency> _dependencies = null;
        private NIType _refnumType = NITypes.Void;

        /// <summary>
        /// Constructs an instance of the node.
        /// </summary>
        /// <param name="parentNode">The parent for this node.</param>
        /// <param name="terminalInfo">PluginTerminal information.</param>
        public IviDeleteSessionNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfo)
            : base(parentNode, terminalInfo)
        {
        }

        /// <summary>
        /// Constructs an instance of the node.
        /// </summary>
        /// <param name="parentNode">The parent for this node.</param>
        /// <param name="nodeInfo">Node information.</param>
        public IviDeleteSessionNodeDfirPlugin(Node parentNode, CommonPluginNodeInfo nodeInfo)
            : base(parentNode, nodeInfo)
        {
        }

        /// <summary>
        /// Constructs an instance of the node.
        /// </summary>
        /// <param name="parentNode">The parent for this node.</param>
        /// <param name="nodeInfo">Node information.</param>
        /// <param name="dependencies">File data dependencies.</param>
        public IviDeleteSessionNodeDfirPlugin (Node parentNode, CommonPluginNodeInfo nodeInfo, IEnumerable<DfirDependency> dependencies)
            : base (parentNode, nodeInfo, dependencies)
        {
            // The dependencies are copied into a list so that later enumeration does not depend on
            // the caller's sequence.
            _dependencies = dependencies == null ? null : dependencies.ToList ();
        }

        /// <summary>
        /// Constructs an instance of the node for copying.
        /// </summary>
        /// <param name="parentNode">The parent for this node.</param>
        /// <param name="nodeToCopy">The node we're copying.</param>
        /// <param name="nodeCopyInfo">Copy info for our new node.</param>
        public IviDeleteSessionNodeDfirPlugin(Node parentNode, IviDeleteSessionNodeDfirPlugin nodeToCopy, NodeCopyInfo nodeCopyInfo)
            : base(parentNode, nodeToCopy, nodeCopyInfo)
        {
            // The base copy constructor does not copy the refnum type or the dependencies, so they
            // are copied here.
            if (nodeToCopy != null)
            {
                this._refnumType = nodeToCopy._refnumType;
                _dependencies = nodeToCopy._dependencies == null ? null : nodeToCopy._dependencies.ToList();
            }
        }

        /// <summary>
        /// Constructs an instance of the node.
        /// </summary>
        /// <param name="parentNode">The parent for this node.</param>
        /// <param name="terminalInfos">PluginTerminal information.</param>
        /// <param name="refnumType">Refnum Type.</param>
        /// <param name="dependencies">File data dependencies.</param>
        public IviDeleteSessionNodeDfirPlugin (Node parentNode, PluginNodeTerminalInfo terminalInfos, NIType refnumType, IEnumerable<DfirDependency> dependencies)
            : base (parentNode, terminalInfos, dependencies)
        { 
            RefnumType = refnumType;
            _dependencies = dependencies == null ? null : dependencies.ToList ();
        }

        internal static IviDeleteSessionNodeDfirPlugin Create (Diagram diagram)
        {
            return new IviDeleteSessionNodeDfirPlugin (diagram, GetTerminalInfo ());
        }

        internal static IviDeleteSessionNodeDfirPlugin Create (Diagram diagram, NIType dataType, 
            IEnumerable<DfirDependency> dependencies)
        {
            return new IviDeleteSessionNodeDfirPlugin (diagram, GetTerminalInfo (), dataType, dependencies);
        }

        private static PluginNodeTerminalInfo GetTerminalInfo ()
        {
            return new PluginNodeTerminalInfo (new List<CommonPluginNodeTerminalInfo>
            {
                new CommonPluginNodeTerminalInfo
                {
                    Name = IviSessionTerminalIdentifier,
                    Direction = Direction.Input,
                    DataType = NITypes.Void
                },
                new CommonPluginNodeTerminalInfo
                {
                    Name = ErrorInTerminalIdentifier,
                    Direction = Direction.Input,
                    DataType = NITypes.Error
                },
                new CommonPluginNodeTerminalInfo
                {
                    Name = ErrorOutTerminalIdentifier,
                    Direction = Direction.Output,
                    DataType = NITypes.Error
                }
            });
        }

        /// <summary>
        /// Gets the Ivi session input terminal.
        /// </summary>
        public Terminal IviSessionTerminal
        { 
            get { 
                // The index follows the order in GetTerminalInfo: session 0, error in 1, error out
                // 2.
                return Terminals.ElementAt (0);
            }
        }

        /// <summary>
        /// Gets the error input terminal.
        /// </summary>
        public Terminal ErrorInTerminal
        {
            get { 
                return Terminals.ElementAt (1);
            }
        }

        /// <summary>
        /// Gets the error output terminal.
        /// </summary>
        public Terminal ErrorOutTerminal
        {
            get { 
                return Terminals.ElementAt (2);
            }
        }

        /// <summary>
        /// Gets/Sets Refnum Type
        /// </summary>
        /// <value>
        /// Refnum Type.
        /// </value>
        public NIType RefnumType
        {
            get { 
                return this._refnumType;
            }

            set {
                this._refnumType = value;
            }
        }

        /// <summary>
        /// Node dependencies
        /// </summary>
        /// <value>
        /// IEnumerable of DfirDependency.
        /// </value>
        public override IEnumerable<DfirDependency> Dependencies
        {
            get {
                // Returns an empty sequence, never null, when no dependencies were supplied.
                return this._dependencies ?? Enumerable.Empty<DfirDependency> ();
            }
        }

        /// <summary>
        /// Copies this node into the new parent node.
        /// </summary>
        /// <param name="newParentNode">The copied node's parent.</param>
        /// <param name="copyInfo">
        /// Information about the node being copied and any replacements that should made during the copying process.
        /// See <see cref="NodeCopyInfo"/> for details about what replacements can be made.
        /// </param>
        /// <returns>The copied node.</returns>
        protected override Node CopyNodeInto (Node newParentNode, NodeCopyInfo copyInfo)
        {
            return new IviDeleteSessionNodeDfirPlugin (newParentNode, this, copyInfo);
        }

        /// <summary>
        /// Queries the plugin node to determine whether it should decompose before code generation is run.
        /// </summary>
        /// <param name="targetInfo">Holds information about the target and other information related to the current compile.</param>
        /// <returns>The decompose strategy for this plugin node.</returns>
        public override DecomposeStrategy DecomposeWhen (ISemanticAnalysisTargetInfo targetInfo)
        {
            // The node is replaced by primitives after semantic analysis, because code
            // generation only sees the decomposed diagram.
            return DecomposeStrategy.AfterSemanticAnalysis;
        }

        /// <summary>
        /// Performs type propagation on any data flow edges connected to the terminals of this node.
        /// </summary>
        /// <param name="typePropagationAccessor">Accessor through which information about the type propagation can be accessed.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> instance representing the operation.</returns>
        public override Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, CompileCancellationToken cancellationToken)
        {
            //Inputs
            if (IviSessionTerminal.TestRequiredTerminalConnected()) {
                // Only IVI refnum types are accepted. Any other type leaves the terminal type
                // unchanged and reports a type conflict.
                if (UdrClassValidation.IsIviRefnumType (IviSessionTerminal.ConnectedTerminal.DataType)) {
                    IviSessionTerminal.PullInputType ();
                } else {
                    IviSessionTerminal.SetDfirMessage (TerminalUserMessages.CreateTypeConflictMessage (IviSessionTerminal.ConnectedTerminal.DataType, IviSessionTerminal.DataType));
                }
            } else {
                // When nothing is wired, the terminal takes the type given at creation; the plain
                // Create overload leaves this as Void.
                IviSessionTerminal.DataType = this.RefnumType;
            }
            //Inputs
            ErrorInTerminal.TestRecommendedTerminalConnected ();

            //Outputs
            ErrorOutTerminal.TestRecommendedTerminalConnected ();
            return AsyncHelpers.CompletedTask;
        }

        /// <summary>
        /// Decomposes this plugin node into equivalent primitives.
        /// </summary>
        /// <param name="diagram">The diagram in which to decompose.</param>
        /// <param name="terminalAssociator">The terminal associator instance to be used to associate our terminals to those of our decomposition.</param>
        /// <param name="targetInfo">Holds information about the target and other information related to the current compile.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> instance representing the asynchronous operation.</returns>
        public override Task DecomposeAsync(Diagram diagram,
            DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo,
            CompileCancellationToken cancellationToken)
        {
            //Create Error Status Case Structure
            Diagram errTrueDiagram, errFalseDiagram;
            var errCaseStruct = CompilationUtility.CreateBooleanCaseStructure (diagram, out errTrueDiagram, out errFalseDiagram);
            var errorOutTunnel = errCaseStruct.CreateTunnel (Direction.Output, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            var errorInTunnel = errCaseStruct.CreateTunnel (Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);

            Terminal errorStatus;
            // Calling GetErrorStatus without errorIn associates "error in" inside it. When the
            // terminal is unwired, a constant no-error cluster (code 0, empty text) stands in, so
            // the selector always has a source.
            if (ErrorInTerminal.IsConnected) {
                errorStatus = CompilationUtility.GetErrorStatus (diagram, terminalAssociator, errorInTunnel.GetOuterTerminal ());
            } else {
                var err = CompilationUtility.BundleError (diagram, 0, string.Empty, 0);
                errorStatus = CompilationUtility.GetErrorStatus (diagram, terminalAssociator, errorInTunnel.GetOuterTerminal (), err);
            }
            // A true status selects the true frame, which skips the driver call and passes the
            // incoming error through.
            WiringHelpers.WireTogether (errorStatus, errCaseStruct.Selector.GetOuterTerminal (0), SourceModelIdSource.NoSourceModelId);

            //Associate Error Out Terminal
            terminalAssociator.AssociateTerminalByIdentifier (ErrorOutTerminalIdentifier, errorOutTunnel.GetOuterTerminal ());

            // In the error frame the error is only forwarded; the session is not deleted.
            WiringHelpers.WireTogether (errorInTunnel.GetInnerTerminal (errTrueDiagram.Index), errorOutTunnel.GetInnerTerminal (errTrueDiagram.Index), SourceModelIdSource.NoSourceModelId);

            // Create a native method call to IviLv_DeleteSessionByName.
            NativeMethodTypeBuilder IviLvDelSessionByNameInfo = CompilationUtility.CreateIviLvMethodInfo ("IviLv_DeleteSessionByName");
            IviLvDelSessionByNameInfo.ReturnType = NITypes.Int32;
            // The session wire is passed to the driver as a C string name. The call is built only
            // in the false frame, so it runs only when no error came in.
            IviLvDelSessionByNameInfo.AddParameter (NativeMethodParameterType.CString, "name");
            NIType methodType = IviLvDelSessionByNameInfo.CreateType ();
            MethodCall methodCall = MethodCall.CreateNativeCallWithErrorTerminals (errFalseDiagram, methodType);
            methodCall.UpdateTerminals ();
            var nameInfo = methodCall.GetTerminalInfo (methodType.GetParameters ().ElementAt (0));
            var returnValInfo = methodCall.GetTerminalInfo (methodType.GetReturnType ());

            // The session input enters through a tunnel to the native call's name parameter, which
            // sits inside the case frame.
            var sessionInTunnel = errCaseStruct.CreateTunnel (Direction.Input, TunnelMode.LastValue, IviSessionTerminal.DataType, IviSessionTerminal.DataType);
            terminalAssociator.AssociateTerminalByIdentifier (IviSessionTerminalIdentifier, sessionInTunnel.GetOuterTerminal ());
            WiringHelpers.WireTogether (sessionInTunnel.GetInnerTerminal (errFalseDiagram.Index), nameInfo.Input, SourceModelIdSource.NoSourceModelId);
            
            Terminal DecodedError;
            // The driver's integer return code is turned into an error cluster. A code of 0 leaves
            // the incoming error unchanged.
            CompilationUtility.ScriptErrorCaseStructure (errFalseDiagram, returnValInfo.Output, errorInTunnel.GetInnerTerminal (errFalseDiagram.Index), out DecodedError);
            WiringHelpers.WireTogether (DecodedError, errorOutTunnel.GetInnerTerminal (errFalseDiagram.Index), SourceModelIdSource.NoSourceModelId);
            return AsyncHelpers.CompletedTask;
        }
    }
}

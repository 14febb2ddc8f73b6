using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.CommonModel;
using NationalInstruments.Compiler;
using NationalInstruments.Compiler.SemanticAnalysis;
using NationalInstruments.Core;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.DataTypes;
using NationalInstruments.Ivi.LabVIEW.Common;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Custom cINR module example for creating new IVI sessions.
    /// </summary>
    public sealed class IviNewSessionNodeDfirPlugin : PluginNode
    {
        /// <summary>
        /// Null unless a dependency-taking constructor received a non-null sequence; Dependencies
        /// maps null to an empty sequence.
        /// </summary>
        private IReadOnlyList<DfirDependency> _dependencies;

        /// <summary>
        /// Stays Void until set through RefnumType; type propagation falls back to it when
        /// IviSessionIn is unwired.
        /// </summary>
        private NIType _refnumType = NITypes.Void;

        #region Terminal Identifiers

        /// <summary>
        /// These identifiers must match the terminal names in GetTerminalInfo and the keys
        /// DecomposeAsync passes to the terminal associator.
        /// </summary>
        internal static string IviSessionInTerminalIdentifier = "IviSessionIn";

        internal static string ErrorInTerminalIdentifier = "error in";

        internal static string ResourceNameTerminalIdentifier = "ResourceName";

        internal static string IviSessionHandleTerminalIdentifier = "IviSessionHandle";

        internal static string IviSessionOutTerminalIdentifier = "IviSessionOut";

        internal static string ErrorOutTerminalIdentifier = "error out";

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="IviNewSessionNodeDfirPlugin" /> class.
        /// This constructor should only be called from CreateAutoPlaceholder.
        /// </summary>
        /// <param name="parentNode">The parent node of the new node.</param>
        /// <param name="terminalInfo">The terminals the copy constructor created.</param>
        public IviNewSessionNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfo)
            : base(parentNode, terminalInfo)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviNewSessionNodeDfirPlugin" /> class.
        /// This constructor should only be called from CreateDfirPluginFromXElement or ClassRegistration.
        /// </summary>
        /// <param name="parentNode">The parent node of the new node.</param>
        /// <param name="nodeInfo">User-serialized data.</param>
        /// <param name="dependencies">A file dependency which is common to the entire project.</param>
        public IviNewSessionNodeDfirPlugin(Node parentNode, CommonPluginNodeInfo nodeInfo, IEnumerable<DfirDependency> dependencies)
            : base(parentNode, nodeInfo, dependencies)
        {
            // Copied into a list so later changes to the caller's sequence do not reach this node;
            // a null argument leaves the field null.
            _dependencies = dependencies?.ToList();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviNewSessionNodeDfirPlugin" /> class.
        /// This constructor is used to create instances through DFIR copy/paste.
        /// </summary>
        /// <param name="parentNode">The parent node of the new node.</param>
        /// <param name="nodeToCopy">The node to copy.</param>
        /// <param name="nodeCopyInfo">The copy info. See DoesParentSupportNodeCopyInfo on Node.</param>
        public IviNewSessionNodeDfirPlugin(Node parentNode, IviNewSessionNodeDfirPlugin nodeToCopy, NodeCopyInfo nodeCopyInfo)
            : base(parentNode, nodeToCopy, nodeCopyInfo)
        {
            // The base constructor receives nodeToCopy as is; only the fields this class adds are
            // copied here, and a null source keeps the defaults.
            if (nodeToCopy != null)
            {
                _refnumType = nodeToCopy._refnumType;
                // A fresh list, so the copy and the original never share one mutable dependency
                // list.
                _dependencies = nodeToCopy._dependencies?.ToList();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviNewSessionNodeDfirPlugin" /> class.
        /// This constructor is used when instances are created from the Primitive palettes.
        /// </summary>
        /// <param name="parentNode">The parent node of the new node.</param>
        /// <param name="terminalInfos">The terminals the copy constructor has created.</param>
        /// <param name="refnumType">Type used by the refnum terminal.</param>
        /// <param name="dependencies">A list of file dependencies, which are common to the entire project. Optional.</param>
        public IviNewSessionNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfos, NIType refnumType, IEnumerable<DfirDependency> dependencies)
            : base(parentNode, terminalInfos, dependencies)
        {
            // The terminals start as Void; this type becomes the session type when nothing is
            // wired to IviSessionIn.
            RefnumType = refnumType;
            _dependencies = dependencies?.ToList();
        }
        #endregion Constructors

        /// <summary>
        /// Called when new instances of this DFIR Plugin node are place from a palette
        /// </summary>
        internal static IviNewSessionNodeDfirPlugin Create(Diagram diagram)
        {
            // RefnumType stays Void and Dependencies stays empty for nodes built this way.
            return new IviNewSessionNodeDfirPlugin(diagram, GetTerminalInfo());
        }

        /// <summary>
        /// Called when new instances of this DFIR Plugin node are place from a palette
        /// </summary>
        /// <returns>The new instance.</returns>
        internal static IviNewSessionNodeDfirPlugin Create(Diagram diagram, NIType dataType, IEnumerable<DfirDependency> dependencies)
        {
            return new IviNewSessionNodeDfirPlugin(diagram, GetTerminalInfo(), dataType, dependencies);
        }

        /// <summary>
        /// Terminal order here is relied on by the index-based terminal properties: inputs 0 to 3,
        /// then IviSessionOut at 4 and error out at 5. Reordering this list silently swaps
        /// terminals.
        /// </summary>
        private static PluginNodeTerminalInfo GetTerminalInfo()
        {
            // create terminals
            var terminalInfos = new PluginNodeTerminalInfo(new List<CommonPluginNodeTerminalInfo>
                                                           {
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   // Void is a placeholder; DoTypePropagationAsync
                                                                   // replaces it with either the wired refnum type or
                                                                   // RefnumType.
                                                                   Name = IviSessionInTerminalIdentifier,
                                                                   Direction = Direction.Input,
                                                                   DataType = NITypes.Void
                                                               },
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   Name = ErrorInTerminalIdentifier,
                                                                   Direction = Direction.Input,
                                                                   DataType = NITypes.Error
                                                               },
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   Name = ResourceNameTerminalIdentifier,
                                                                   Direction =
                                                                       Direction.Input,
                                                                   DataType = NITypes.String
                                                               },
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   Name = IviSessionHandleTerminalIdentifier,
                                                                   Direction = Direction.Input,
                                                                   DataType = NITypes.UInt32
                                                               },
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   Name = IviSessionOutTerminalIdentifier,
                                                                   Direction = Direction.Output,
                                                                   DataType = NITypes.Void
                                                               },
                                                               new CommonPluginNodeTerminalInfo()
                                                               {
                                                                   Name = ErrorOutTerminalIdentifier,
                                                                   Direction = Direction.Output,
                                                                   DataType = NITypes.Error
                                                               }
                                                           });
            return terminalInfos;
        }

        #region Properties

        /// <summary>
        /// Gets the IviSession in Terminal
        /// </summary>
        public Terminal IviSessionInTerminal
        {
            // Index-based lookup, valid only while the order in GetTerminalInfo holds.
            get { return Terminals.ElementAt(0); }
        }

       /// <summary>
        /// Gets the Error In Terminal.
        /// </summary>
        public Terminal ErrorInTerminal
        {
            get { return Terminals.ElementAt(1); }
        }

        /// <summary>
        /// Gets the ResourceName Terminal.
        /// </summary>
        public Terminal ResourceNameTerminal
        {
            get { return Terminals.ElementAt(2); }
        }

        /// <summary>
        /// Gets the IviSessionHandle Terminal.
        /// </summary>
        public Terminal IviSessionHandleTerminal
        {
            get { return Terminals.ElementAt(3);  }
        }
        /// <summary>
        /// Index 4, matching the first output declared in GetTerminalInfo.
        /// </summary>
        public Terminal IviSessionOutTerminal
        {
            get { return Terminals.ElementAt(4); }
        }
        /// <summary>
        /// Index 5, matching the last entry in GetTerminalInfo.
        /// </summary>
        public Terminal ErrorOutTerminal
        {
            get { return Terminals.ElementAt(5); }
        }
        /// <summary>
        /// Gets or sets the type of the refnum terminal.
        /// </summary>
        public NIType RefnumType
        {
            get { return _refnumType; }
            set { _refnumType = value; }
        }

        /// <summary>
        /// Gets the dependencies.
        /// </summary>
        /// <value>The dependencies.</value>
        public override IEnumerable<DfirDependency> Dependencies
        {
            // Never returns null, even when no dependency list was supplied.
            get { return _dependencies ?? Enumerable.Empty<DfirDependency>(); }
        }

        #endregion
        #region IDiagramObject
        /// <summary>
        /// Goes through the copy constructor so RefnumType and the dependency list carry over to
        /// the pasted node.
        /// </summary>
        protected override Node CopyNodeInto(Node newParentNode, NodeCopyInfo copyInfo)
        {
            return new IviNewSessionNodeDfirPlugin(newParentNode, this, copyInfo);
        }

        #endregion IDiagramObject

        #region IPluginNode

        /// <summary>
        /// Decomposing after semantic analysis means DecomposeAsync runs after type propagation has
        /// fixed the session types that the tunnels and constants below read.
        /// </summary>
        public override DecomposeStrategy DecomposeWhen(ISemanticAnalysisTargetInfo targetInfo)
        {
            return DecomposeStrategy.AfterSemanticAnalysis;
        }
        #endregion IPluginNode

        #region Compilation Methods
        
        /// <summary>
        /// The session output always takes whatever type the session input ends up with, so the
        /// node passes one refnum type straight through.
        /// </summary>
        public override Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, CompileCancellationToken cancellationToken)
        {
            if(SemanticAnalysisTools.TestRequiredTerminalConnected(IviSessionInTerminal))
            {
                // Only IVI refnum types are accepted on the session input; any other wired type
                // gets a type-conflict message and leaves both terminal types unchanged.
                if (UdrClassValidation.IsIviRefnumType(IviSessionInTerminal.ConnectedTerminal.DataType))
                {
                    SemanticAnalysisTools.PullInputType(IviSessionInTerminal);
                    IviSessionOutTerminal.DataType = IviSessionInTerminal.DataType;
                }
                else
                {
                    DfirMessageHelper.SetDfirMessage(IviSessionInTerminal, TerminalUserMessages.CreateTypeConflictMessage(IviSessionInTerminal.ConnectedTerminal.DataType, IviSessionInTerminal.DataType));
                }
            }
            else
            {
                // With nothing wired in, the node's own RefnumType decides the session type, which
                // may still be Void if it was never set.
                IviSessionInTerminal.DataType = RefnumType;
                IviSessionOutTerminal.DataType = IviSessionInTerminal.DataType;

            }
            // Test required terminals
            SemanticAnalysisTools.TestRequiredTerminalConnected(ResourceNameTerminal);
            // Test required terminals
            SemanticAnalysisTools.TestRequiredTerminalConnected(IviSessionHandleTerminal);

            // Test recommended terminals
            SemanticAnalysisTools.TestRecommendedTerminalConnected(IviSessionOutTerminal);

            // Test recommended terminals passthroughs
            SemanticAnalysisTools.TestRecommendedTerminalConnected(ErrorInTerminal);
            // Error in and error out are only recommended, not required; an unwired error in is
            // replaced during decomposition by a no-error constant.
            SemanticAnalysisTools.TestRecommendedTerminalConnected(ErrorOutTerminal);

            return AsyncHelpers.CompletedTask;
        }

        
        /// <summary>
        /// Builds a boolean case structure selected by the incoming error status. The error case
        /// passes the error and the session straight through, and the other case calls
        /// IviLv_NewSession. The tunnel terminals stand in for this node's terminals through the
        /// associator.
        /// </summary>
        public override Task DecomposeAsync(Diagram diagram, DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo, CompileCancellationToken cancellationToken)
        {
            Diagram errorCaseDiagram;
            Diagram callCaseDiagram;
            // Create a new CaseStructure containing the Call Lib Node
            CaseStructure caseStructure = CompilationUtility.CreateBooleanCaseStructure(diagram, out errorCaseDiagram, out callCaseDiagram);

            #region Create Tunnels

            // Create the error status output tunnel.
            Tunnel statusOutTunnel = caseStructure.CreateTunnel(Direction.Output,
                TunnelMode.LastValue,
                NITypes.Error,
                NITypes.Error);

            // Create the error status input tunnel.
            Tunnel statusInTunnel = caseStructure.CreateTunnel(Direction.Input,
                TunnelMode.LastValue,
                NITypes.Error,
                NITypes.Error);

            // Create the session output tunnel.
            Tunnel sessionOutTunnel = caseStructure.CreateTunnel(Direction.Output,
                TunnelMode.LastValue,
                IviSessionOutTerminal.DataType,
                IviSessionOutTerminal.DataType);

            // Create the session input tunnel.
            Tunnel sessionInTunnel = caseStructure.CreateTunnel(Direction.Input,
                TunnelMode.LastValue,
                IviSessionInTerminal.DataType,
                IviSessionInTerminal.DataType);

            // Holds the status that drives the case selector.
            Terminal errorStatusTerminal;
            // Without a wired error in, a bundled no-error constant (status 0, code 0, empty
            // source) supplies the status, so the session call still runs.
            if (ErrorInTerminal.IsConnected)
            {
                errorStatusTerminal = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, statusInTunnel.GetOuterTerminal(), null);
            }
            else
            {
                Terminal constantTerminal = CompilationUtility.BundleError(diagram, 0, string.Empty, 0);
                errorStatusTerminal = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, statusInTunnel.GetOuterTerminal(), constantTerminal);
            }
            // The error status selects the case, so IviLv_NewSession is reached only through the
            // case that holds the call.
            WiringHelpers.WireTogether(errorStatusTerminal, caseStructure.Selector.GetOuterTerminal(0), SourceModelIdSource.NoSourceModelId);
            terminalAssociator.AssociateTerminalByIdentifier(ErrorOutTerminalIdentifier, statusOutTunnel.GetOuterTerminal());
            // Create wire between the tunnels in the error case
            WiringHelpers.WireTogether(statusInTunnel.GetInnerTerminal(errorCaseDiagram.Index), statusOutTunnel.GetInnerTerminal(errorCaseDiagram.Index), SourceModelIdSource.NoSourceModelId);
            // The node's session terminals map onto the outer side of the tunnels, so the caller's
            // wires land on the case structure after decomposition.
            terminalAssociator.AssociateTerminalByIdentifier(IviSessionInTerminalIdentifier, sessionInTunnel.GetOuterTerminal());
            terminalAssociator.AssociateTerminalByIdentifier(IviSessionOutTerminalIdentifier, sessionOutTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(sessionInTunnel.GetInnerTerminal(errorCaseDiagram.Index), sessionOutTunnel.GetInnerTerminal(errorCaseDiagram.Index), SourceModelIdSource.NoSourceModelId);

            #endregion Create Tunnels

            // Parameter order must match the native IviLv_NewSession signature; the ElementAt
            // indices below depend on this exact order.
            NativeMethodTypeBuilder nativeMethodTypeBuilder = CompilationUtility.CreateIviLvMethodInfo("IviLv_NewSession");
            nativeMethodTypeBuilder.ReturnType = NITypes.Int32;
            nativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.CString, "name"); // ResourceName
            nativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.CString, "type name"); // RefnumTypeName
            nativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.CString, "class name");// RefnumClassName
            nativeMethodTypeBuilder.AddParameter(NITypes.Int16, "is class"); // Is Class
            nativeMethodTypeBuilder.AddParameter(NITypes.UInt32, "driver session"); // Driver Session
            // Passed as a pointer to a handle, so the call can fill the refnum; its output drives
            // the session output tunnel.
            nativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.AdaptToTypePointerToHandle, "refobj in"); // Refobj in
            var methodType = nativeMethodTypeBuilder.CreateType();
            // Create MethodCall node
            MethodCall methodCall = MethodCall.CreateNativeCallWithErrorTerminals(callCaseDiagram, methodType);
            // Terminals must exist before GetTerminalInfo can look them up by parameter.
            methodCall.UpdateTerminals();
            // Indices 0 to 5 follow the AddParameter order above.
            var resourceName = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(0));
            var typeName = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(1));
            var className = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(2));
            var isClass = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(3));
            var driverSession = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(4));
            var refNumIn = methodCall.GetTerminalInfo(methodType.GetParameters().ElementAt(5));
            var methodReturnTerminal = methodCall.GetTerminalInfo(methodType.GetReturnType());

            // Associate Terminal Identifiers through a tunnel into the case that holds the call
            Tunnel resourceNameTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, ResourceNameTerminal.DataType, ResourceNameTerminal.DataType);
            terminalAssociator.AssociateTerminalByIdentifier(ResourceNameTerminalIdentifier, resourceNameTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(resourceNameTunnel.GetInnerTerminal(callCaseDiagram.Index), resourceName.Input, SourceModelIdSource.NoSourceModelId);
            // Constant with the Type Name
            WiringHelpers.WireTogether(Constant.Create(callCaseDiagram, RefnumAttributes.GetRefnumUdrNamespace(IviSessionInTerminal.DataType), NITypes.String).OutputTerminal, typeName.Input, SourceModelIdSource.NoSourceModelId); // Type Name
            // Constant with the Class Name
            WiringHelpers.WireTogether(Constant.Create(callCaseDiagram, RefnumAttributes.GetRefnumUdrClass(IviSessionInTerminal.DataType), NITypes.String).OutputTerminal, className.Input, SourceModelIdSource.NoSourceModelId); // Class Name
            // Constant True or False if the Class is an IVI Class or Standard UDR. 
            WiringHelpers.WireTogether(Constant.Create(callCaseDiagram, (short)(UdrClassValidation.IsIviClass(IviSessionInTerminal.DataType) ? 1 : 0), NITypes.Int16).OutputTerminal, isClass.Input, SourceModelIdSource.NoSourceModelId); // Is Class
            // Associate Terminal Identifiers through a tunnel into the case that holds the call
            Tunnel driverSessionTunnel = caseStructure.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviSessionHandleTerminal.DataType, IviSessionHandleTerminal.DataType);
            terminalAssociator.AssociateTerminalByIdentifier(IviSessionHandleTerminalIdentifier, driverSessionTunnel.GetOuterTerminal());
            WiringHelpers.WireTogether(driverSessionTunnel.GetInnerTerminal(callCaseDiagram.Index), driverSession.Input, SourceModelIdSource.NoSourceModelId); // Driver Session
            // Wire Refnum In and Out
            WiringHelpers.WireTogether(sessionInTunnel.GetInnerTerminal(callCaseDiagram.Index), refNumIn.Input, SourceModelIdSource.NoSourceModelId);
            // Session in and out share one refnum type here, so the by-reference parameter's
            // output feeds the output tunnel directly.
            WiringHelpers.WireTogether(sessionOutTunnel.GetInnerTerminal(callCaseDiagram.Index), refNumIn.Output, SourceModelIdSource.NoSourceModelId); // Inputs and Outputs match when its a NewSession node.
            // Passthrough script error if it exists
            Terminal statusTerminal;
            // The native Int32 return and the incoming error are combined into one status that
            // leaves through the error output tunnel.
            CompilationUtility.ScriptErrorCaseStructure(callCaseDiagram, methodReturnTerminal.Output, statusInTunnel.GetInnerTerminal(callCaseDiagram.Index), out statusTerminal);

            // Route Status output to Tunnel
            WiringHelpers.WireTogether(statusTerminal, statusOutTunnel.GetInnerTerminal(callCaseDiagram.Index), SourceModelIdSource.NoSourceModelId);

            return AsyncHelpers.CompletedTask;
        }
        #endregion
    }
}

using NationalInstruments.Compiler;
using NationalInstruments.Dfir;
using NationalInstruments.Dfir.Plugin;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;
using NationalInstruments.CommonModel;
using NationalInstruments.DataTypes;
using NationalInstruments.Compiler.SemanticAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Compilation
{
    /// <summary>
    /// Compiler node that checks an instrument-specific refnum against a wired class type and,
    /// during compile, decomposes into a native upcast call skipped when error in holds an error.
    /// </summary>
    public sealed class IviUpcastNodeDfirPlugin : PluginNode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IviUpcastNodeDfirPlugin"/> class.
        /// </summary>
        /// <param name="parentNode">Parent node.</param>
        /// <param name="terminalInfo">Information about the terminals.</param>
        public IviUpcastNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfo)
            : base(parentNode, terminalInfo)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviUpcastNodeDfirPlugin"/> class.
        /// </summary>
        /// <param name="parentNode">Parent node.</param>
        /// <param name="nodeToCopy">Node to copy.</param>
        /// <param name="nodeCopyInfo">Context for the current copy operation.</param>
        public IviUpcastNodeDfirPlugin(Node parentNode, IviUpcastNodeDfirPlugin nodeToCopy, NodeCopyInfo nodeCopyInfo)
            : base(parentNode, nodeToCopy, nodeCopyInfo)
        {
            // The copy constructor tolerates a null source; the copy then keeps the Void refnum
            // type and no dependencies.
            if (nodeToCopy != null)
            {
                _refnumType = nodeToCopy._refnumType;
                // The dependency list is copied, so the two nodes never share one list instance.
                this._dependencies = nodeToCopy._dependencies?.ToList();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviUpcastNodeDfirPlugin"/> class.
        /// </summary>
        /// <param name="parentNode">Parent node.</param>
        /// <param name="terminalInfos">Information to initialize terminals with. When null, default terminal information for this node is used. When empty, node has no terminals.</param>
        /// <param name="refnumType">Type of refnum that this node upcasts.</param>
        /// <param name="dependencies">Context for dependencies (e.g. VIMethodReference dependencies).</param>
        public IviUpcastNodeDfirPlugin(Node parentNode, PluginNodeTerminalInfo terminalInfos, NIType refnumType, IEnumerable<DfirDependency> dependencies)
            : base(parentNode, terminalInfos, dependencies)
        {
            this.RefnumType = refnumType;
            // A null dependency set stays null; Dependencies turns it into an empty sequence.
            this._dependencies = dependencies != null ? dependencies.ToList() : null;
        }

        /// <summary>
        /// Create an IviUpcastNodeDfirPlugin node.
        /// </summary>
        /// <param name="diagram">The diagram for the new node.</param>
        /// <returns>The IviUpcastNodeDfirPlugin node.</returns>
        internal static IviUpcastNodeDfirPlugin Create(Diagram diagram)
        {
            return new IviUpcastNodeDfirPlugin(diagram, GetTerminalInfo());
        }
        
        /// <summary>
        /// Create an IviUpcastNodeDfirPlugin for the given refnum type.
        /// </summary>
        /// <param name="diagram">The diagram for the new node.</param>
        /// <param name="dataType">The type of refnum that the node upcasts.</param>
        /// <param name="dependencies">Context for dependencies.</param>
        /// <returns>The IviUpcastNodeDfirPlugin node.</returns>
        internal static IviUpcastNodeDfirPlugin Create(Diagram diagram, NIType dataType, IEnumerable<DfirDependency> dependencies)
        {
            return new IviUpcastNodeDfirPlugin(diagram, GetTerminalInfo(), dataType, dependencies);
        }

        /// <summary>
        /// Terminal order here fixes the indices used by the terminal properties below: specific
        /// refnum 0, type 1, error in 2, class refnum 3, error out 4. Reordering this list requires
        /// updating those properties.
        /// </summary>
        private static PluginNodeTerminalInfo GetTerminalInfo()
        {
            return new PluginNodeTerminalInfo(new List<CommonPluginNodeTerminalInfo>()
                {
                    new CommonPluginNodeTerminalInfo()
                    {
                        // Refnum terminals start as Void; type propagation later gives them
                        // RefnumType or the wired type.
                        Name = IviUpcastNodeDfirPlugin.IviSpecificRefnumTerminalIdentifier,
                        Direction = Direction.Input,
                        DataType = NITypes.Void
                    },
                    new CommonPluginNodeTerminalInfo()
                    {
                        Name = IviUpcastNodeDfirPlugin.TypeTerminalIdentifier,
                        Direction = Direction.Input,
                        DataType = NITypes.Void
                    },
                    new CommonPluginNodeTerminalInfo()
                    {
                        Name = IviUpcastNodeDfirPlugin.ErrorInTerminalIdentifier,
                        Direction = Direction.Input,
                        DataType = NITypes.Error
                    },
                    new CommonPluginNodeTerminalInfo()
                    {
                        Name = IviUpcastNodeDfirPlugin.IviClassRefnumTerminalIdentifier,
                        Direction = Direction.Output,
                        DataType = NITypes.Void
                    },
                    new CommonPluginNodeTerminalInfo()
                    {
                        Name = IviUpcastNodeDfirPlugin.ErrorOutTerminalIdentifier,
                        Direction = Direction.Output,
                        DataType = NITypes.Error
                    },

                });
        }

        /// <summary>
        /// Gets the specific refnum terminal.
        /// </summary>
        public Terminal IviSpecificRefnumTerminal
        {
            get
            {
                // Index 0 matches the first entry built by GetTerminalInfo.
                return Terminals.ElementAt(0);
            }
        }

        /// <summary>
        /// Gets the type terminal.
        /// </summary>
        public Terminal TypeTerminal
        {
            get
            {
                return Terminals.ElementAt(1);
            }
        }

        /// <summary>
        /// Gets the error in terminal.
        /// </summary>
        public Terminal ErrorInTerminal
        {
            get
            {
                return Terminals.ElementAt(2);
            }
        }

        /// <summary>
        /// Gets the class refnum terminal.
        /// </summary>
        public Terminal IviClassRefnumTerminal
        {
            get
            {
                return Terminals.ElementAt(3);
            }
        }

        /// <summary>
        /// Gets the error out terminal.
        /// </summary>
        public Terminal ErrorOutTerminal
        {
            get
            {
                return Terminals.ElementAt(4);
            }
        }

        /// <summary>
        /// Void until a constructor or the setter supplies a refnum type; type propagation falls
        /// back to this value.
        /// </summary>
        private NIType _refnumType = NITypes.Void;

        /// <summary>
        /// Gets or sets RefnumType, type of refnum that this node upcasts.
        /// </summary>
        public NIType RefnumType
        {
            get { return _refnumType; }
            set { _refnumType = value; }
        }
        
        private IReadOnlyList<DfirDependency> _dependencies;
        /// <summary>
        /// Gets the dependencies of this node.
        /// </summary>
        public override IEnumerable<DfirDependency> Dependencies => _dependencies ?? Enumerable.Empty<DfirDependency>();
        
        /// <summary>
        /// These names tie the terminals to the terminal associator during decomposition, so they
        /// must match the names given in GetTerminalInfo.
        /// </summary>
        internal static string IviSpecificRefnumTerminalIdentifier = "IviSpecificRefnum";
        internal static string TypeTerminalIdentifier = "Type";
        internal static string ErrorInTerminalIdentifier = "error in";
        internal static string IviClassRefnumTerminalIdentifier = "IviClassRefnum";
        internal static string ErrorOutTerminalIdentifier = "error out";

        protected override Node CopyNodeInto(Node newParentNode, NodeCopyInfo copyInfo)
        {
            return new IviUpcastNodeDfirPlugin(newParentNode, this, copyInfo);
        }


        /// <inheritdoc/>
        public override DecomposeStrategy DecomposeWhen(ISemanticAnalysisTargetInfo targetInfo)
        {
            // The node has no runtime form of its own; it is always replaced by the diagram built
            // in DecomposeAsync.
            return DecomposeStrategy.AfterSemanticAnalysis;
        }

        /// <inheritdoc/>
        public override Task DoTypePropagationAsync(ITypePropagationAccessor typePropagationAccessor, CompileCancellationToken cancellationToken)
        {
            //check/set inputs
            if (IviSpecificRefnumTerminal.TestRequiredTerminalConnected())
            {
                // Only an IVI-specific refnum is accepted; any other wired type leaves the
                // terminal type as is and reports a type conflict.
                Terminal incomingTerminal = IviSpecificRefnumTerminal.ConnectedTerminal;
                if (UdrClassValidation.IsIviSpecific(incomingTerminal.DataType))
                {
                    if (!incomingTerminal.DataType.Equals(IviSpecificRefnumTerminal.DataType))
                    {
                        // Pulls the wired type only when it differs, so an unchanged input does
                        // not reset the terminal type.
                        IviSpecificRefnumTerminal.PullInputType();
                    }
                }
                else
                {
                    IviSpecificRefnumTerminal.SetDfirMessage(TerminalUserMessages.CreateTypeConflictMessage(incomingTerminal.DataType,
                        IviSpecificRefnumTerminal.DataType));
                }
            }
            else
            {
                // With nothing wired to the specific input, all three refnum terminals fall back
                // to RefnumType.
                IviSpecificRefnumTerminal.DataType = RefnumType;
                IviClassRefnumTerminal.DataType = RefnumType;
                TypeTerminal.DataType = RefnumType;
            }
            
            if (TypeTerminal.TestRequiredTerminalConnected())
            {
                Terminal rootIviClassRefnumTerm = TypeTerminal.ConnectedTerminal;
                // The class type must be an IVI class and, when a specific refnum is wired, one
                // that the specific type implements; an unwired specific input skips the second
                // check.
                if (UdrClassValidation.IsIviClass(rootIviClassRefnumTerm.DataType)
                    && (!IviSpecificRefnumTerminal.IsConnected || 
                       UdrClassValidation.IsSpecificImplementsClass(rootIviClassRefnumTerm.DataType,IviSpecificRefnumTerminal.DataType)))
                {
                    if (!rootIviClassRefnumTerm.DataType.Equals(TypeTerminal.DataType))
                    {
                        TypeTerminal.PullInputType();
                        // The output refnum always follows the type terminal, so the upcast result
                        // has the wired class type.
                        IviClassRefnumTerminal.DataType = TypeTerminal.DataType;
                    }
                }
                else
                {
                    // On a mismatch, types revert to RefnumType before the wire-breaking message,
                    // so later nodes still see a defined type.
                    TypeTerminal.DataType= RefnumType;
                    IviClassRefnumTerminal.DataType = RefnumType;
                    TypeTerminal.SetDfirMessage(MessageSeverity.ActionRequired,
                        BuiltInMessageCategory.WireBreaking, IviDfirPluginErrorMessage.IviUpcastTypeIncompatibleError);
                }
            }
            else
            {
                TypeTerminal.DataType = RefnumType;
                IviClassRefnumTerminal.DataType = RefnumType;
            }
            
            // The output only needs a recommended connection; leaving it unwired does not stop
            // compiling.
            IviClassRefnumTerminal.TestRecommendedTerminalConnected();
            
            return Core.AsyncHelpers.CompletedTask;
        }

        /// <inheritdoc/>
        public override Task DecomposeAsync(Diagram diagram, DecompositionTerminalAssociator terminalAssociator, ISemanticAnalysisTargetInfo targetInfo, CompileCancellationToken cancellationToken)
        {
            //Create Boolean case
            Diagram newErrorDiagram;
            Diagram newCallDiagram;
            // The error case copies error in to error out unchanged; the call case performs the
            // native upcast.
            CaseStructure booleanCase = CompilationUtility.CreateBooleanCaseStructure(diagram, out newErrorDiagram, out newCallDiagram);
            
            //Create output tunnel for error
            Tunnel outputErrorTunnel = booleanCase.CreateTunnel(Direction.Output, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            
            //create input tunnel for error in
            Tunnel inputErrorTunnel = booleanCase.CreateTunnel(Direction.Input, TunnelMode.LastValue, NITypes.Error, NITypes.Error);
            
            //Create tunnel for class refnum
            Tunnel outputClassRefnumTunnel = booleanCase.CreateTunnel(Direction.Output, TunnelMode.LastValue, IviClassRefnumTerminal.DataType,
                 IviClassRefnumTerminal.DataType);
            
            //Create tunnel for type
            Tunnel inputTypeTunnel = booleanCase.CreateTunnel(Direction.Input, TunnelMode.LastValue, TypeTerminal.DataType, TypeTerminal.DataType);
            
            //Generate Error Status check
            Terminal errorStatus;
            if (ErrorInTerminal.IsConnected)
            {
                // A wired error in is checked directly; otherwise a default error bundle supplies
                // the status, so the selector always has an input.
                errorStatus = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, inputErrorTunnel.GetOuterTerminal());
            }
            else
            {
                Terminal errorBundle = CompilationUtility.BundleError(diagram);
                errorStatus = CompilationUtility.GetErrorStatus(diagram, terminalAssociator, inputErrorTunnel.GetOuterTerminal(), errorBundle);
            }
            //route errorStatus to selector
            WiringHelpers.WireTogether(errorStatus, booleanCase.Selector.GetOuterTerminal(0), SourceModelIdSource.NoSourceModelId);
            
            //associate output error terminal in parent case to "ErrorOutTerminalIdentifier"
            terminalAssociator.AssociateTerminalByIdentifier(ErrorOutTerminalIdentifier, outputErrorTunnel.GetOuterTerminal());
            
            //Wire error input tunnel to error output tunnel
            inputErrorTunnel.GetInnerTerminal(newErrorDiagram.Index).WireTo(outputErrorTunnel.GetInnerTerminal(newErrorDiagram.Index));
            
            //associate untyped input and output class refnum terminals with inner case
            terminalAssociator.AssociateTerminalByIdentifier(IviClassRefnumTerminalIdentifier, outputClassRefnumTunnel.GetOuterTerminal());
            // The type input enters through the tunnel so both case frames can reach it.
            terminalAssociator.AssociateTerminalByIdentifier(TypeTerminalIdentifier,inputTypeTunnel.GetOuterTerminal());
            
            //wire these together
            outputClassRefnumTunnel.GetInnerTerminal(newErrorDiagram.Index).WireTo(inputTypeTunnel.GetInnerTerminal(newErrorDiagram.Index));
            
            //create node
            NativeMethodTypeBuilder iviNativeMethodTypeBuilder = CompilationUtility.CreateIviLvMethodInfo("IviLv_Upcast");
            // The native function returns an Int32 status; ScriptErrorCaseStructure below turns it
            // into an error cluster.
            iviNativeMethodTypeBuilder.ReturnType = NITypes.Int32;
            iviNativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.CString, "name");
            // Parameter order here fixes the ElementAt indices read below: 0 name, 1 specific
            // refobj, 2 class refobj.
            iviNativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.AdaptToTypePointerToHandle, "specific refobj");
            iviNativeMethodTypeBuilder.AddParameter(NativeMethodParameterType.AdaptToTypePointerToHandle, "class refobj");
            NIType iviNativeMethodType = iviNativeMethodTypeBuilder.CreateType();
            
            MethodCall iviNativeMethodCall =  MethodCall.CreateNativeCallWithErrorTerminals(newCallDiagram, iviNativeMethodType);
            // UpdateTerminals must run before GetTerminalInfo, because the parameter terminals do
            // not exist until then.
            iviNativeMethodCall.UpdateTerminals(); //Wire up the error in and error out terminals as well as create terminals for the parameters 
                                               //associated with this native method.

            //Get the terminal for the return value.
            TerminalInfo iviNativeMethodReturnTerminal = iviNativeMethodCall.GetTerminalInfo(iviNativeMethodType.GetReturnType());
            //Get the dfir terminals associated with the other parameters.
            TerminalInfo iviMethodCallNameParam = iviNativeMethodCall.GetTerminalInfo(iviNativeMethodType.GetParameters().ElementAt(0));
            TerminalInfo iviMethodCallSpecificParam = iviNativeMethodCall.GetTerminalInfo(iviNativeMethodType.GetParameters().ElementAt(1));
            TerminalInfo iviMethodCallClassParam = iviNativeMethodCall.GetTerminalInfo(iviNativeMethodType.GetParameters().ElementAt(2));

            // The specific refnum input enters through one tunnel that feeds both parameter 0 and
            // parameter 1.
            Tunnel inputSpecificRefnumTunnel = booleanCase.CreateTunnel(Direction.Input, TunnelMode.LastValue, IviSpecificRefnumTerminal.DataType, IviSpecificRefnumTerminal.DataType);
            terminalAssociator.AssociateTerminalByIdentifier(IviSpecificRefnumTerminalIdentifier, inputSpecificRefnumTunnel.GetOuterTerminal());
            inputSpecificRefnumTunnel.GetInnerTerminal(newCallDiagram.Index).WireTo(iviMethodCallNameParam.Input);
            inputSpecificRefnumTunnel.GetInnerTerminal(newCallDiagram.Index).WireTo(iviMethodCallSpecificParam.Input);

            // The class refobj is passed by pointer, so its input comes from the type tunnel and
            // its output carries the upcast refnum.
            inputTypeTunnel.GetInnerTerminal(newCallDiagram.Index).WireTo(iviMethodCallClassParam.Input);
            outputClassRefnumTunnel.GetInnerTerminal(newCallDiagram.Index).WireTo(iviMethodCallClassParam.Output);
            
            
            
             //Script errors
            Terminal errorTerminal;
            // Merges the native return status with the incoming error into the error that leaves
            // the call frame.
            CompilationUtility.ScriptErrorCaseStructure(newCallDiagram, iviNativeMethodReturnTerminal.Output,
                inputErrorTunnel.GetInnerTerminal(newCallDiagram.Index), out errorTerminal);
            errorTerminal.WireTo(outputErrorTunnel.GetInnerTerminal(newCallDiagram.Index));
            
            return Core.AsyncHelpers.CompletedTask;
        }

        
    }
}

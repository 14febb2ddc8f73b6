/*
 * Holds the state and behavior that the Ivi diagram nodes share. It keeps an IviDefaultType, which
 * starts from a static stub refnum type and is exposed as a serialized property. It also provides
 * a lazily created read-only dependency on the Ivi default qualified name. When that dependency's
 * exports change, the node copies the type from the dependency's signature cache inside a
 * transaction and reapplies it after undo. Initialize registers every component that a subclass
 * yields.
 */
using NationalInstruments.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.DataTypes;
using NationalInstruments.Linking;
using System;
using System.Threading.Tasks;
using NationalInstruments.VI.SourceModel;
using NationalInstruments.DynamicProperties;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    public class IviNode : Node, IQualifiedSource, IDependencyTargetExportChanged, IDataTypeReferenceOwner
    {
        /// <summary>
        /// Gets the <see cref="NationalInstruments.Linking.DependencyCollection"/> for this type definition node.
        /// </summary>
        public DependencyCollection Dependencies
        {
            get
            {
                // The collection is built on first use and holds one TypeDefinitionDependency on
                // the Ivi default qualified name. Each subclass's BuildDfirNode finds it with
                // FirstOrDefaultOfType.
                if (_dependencies == null)
                {
                    TypeDefinitionDependency typeDependency = new TypeDefinitionDependency(this, IviRefnumInformation.IviDefaultQualifiedName);

                    _dependencies = DependencyCollection.CreateReadOnly(typeDependency);
                }

                return _dependencies;
            }
        }



        public NIType IviDefaultType
        {
            get { return _iviDefaultType; }
            // The setter does nothing when the value is unchanged. Otherwise it enlists the old
            // and new values with the transaction so that undo and redo can restore the field
            // through the callback, and then it assigns the field directly.
            private set
            {
                if (value != _iviDefaultType)
                {
                    TransactionRecruiter.EnlistPropertyItem(
                            this,
                            nameof(IviDefaultType),
                            _iviDefaultType,
                            value,
                            (NIType v, TransactionItemCallbackReason _) =>
                            {
                                _iviDefaultType = v;
                            },
                            TransactionHints.Semantic);
                    _iviDefaultType = value;
                }
            }
        }
        /// <summary>
        /// Instances copy this value into _iviDefaultType when they are constructed, so setting it
        /// changes only nodes created afterwards. The property symbol's default is captured once
        /// during static initialization.
        /// </summary>
        public static NIType IviDefaultStubType 
        {
            get { return _iviDefaultStubType; }
            set { _iviDefaultStubType = value; }
        }

        /// <summary>
        /// Both IDataTypeReferenceOwner members ignore the symbol and map to the one
        /// IviDefaultType, so every owned type reference reads and writes the same value.
        /// </summary>
        void IDataTypeReferenceOwner.SetOwnedDataType(NIType dataType, PropertySymbol symbol)
        {
            IviDefaultType = dataType;
        }

        NIType IDataTypeReferenceOwner.GetOwnedDataType(PropertySymbol symbol)
        {
            return IviDefaultType;
        }

        protected IviNode()
        {
        }

        public Task OnExportsChangedAsync(NationalInstruments.SourceModel.Envoys.Envoy envoy, ExportsChangedData data)
        {
            // Skips the update when either side is unrooted, when a property change does not touch
            // the cache signature, or when the dependency is being unresolved.
            if (!Rooted || !envoy.Rooted ||
                (data.IsForPropertyChange && !data.HasChangedProperty(BasicModelCache.CacheSignaturePropertyName)) ||
                 data.IsForUnresolve)
            {
                return AsyncHelpers.CompletedTask;
            }

            // If we're in the middle of a transaction, defer handling this change to the post transaction phase.
            if (DeferredExportsChangedHandler.DeferHandling(this, envoy, data))
            {
                return AsyncHelpers.CompletedTask;
            }

            // Transactionally update this element from it's dependency's export changes.
            // Listen for post transactional side effects so we may continue to apply the updated data on Undo.
            DependencyTargetExportChangedHelpers.TransactUpdateFromDependency(this, envoy, data, "Updating IviNode source model node from IviDefault UDR", () =>
            {
                // If we've been unrooted or if our dependency has been unrooted, return.
                if (!Rooted || !envoy.Rooted)
                    return;

                // The same action is used twice: it runs now and again as a post transaction side
                // effect, and each run rechecks rooting before it does anything.
                Action updateFromOldUdr = () =>
                {
                    // If we've been unrooted or if our dependency has been unrooted, return.
                    if (!Rooted || !envoy.Rooted)
                        return;

                    // An Unset signature leaves the current type in place, so an unresolved cache
                    // does not clear the node's type.
                    if (envoy.GetTypeFromSignatureCache() != NIType.Unset)
                        this.IviDefaultType = envoy.GetTypeFromSignatureCache();
                };

                updateFromOldUdr();
                TransactionManager.AttachAnonymousPostTransactionSideEffect(this, updateFromOldUdr);               
            });

            return AsyncHelpers.CompletedTask;
        }

        /// <summary>
        /// Runs the base initialization first and then inserts each component from the subclass's
        /// Components list.
        /// </summary>
        protected override void Initialize(IElementCreateInfo info)
        {
            base.Initialize(info);
            foreach (var component in Components)
            {
                OnComponentInserted(component);
            }
        }

        /// <summary>
        /// This field must be declared before IviDefaultTypePropertySymbol, because static
        /// initializers run in text order and the symbol reads IviDefaultStubType as its default.
        /// </summary>
        private static NIType _iviDefaultStubType = IviRefnumInformation.IviDefaultQualifiedName.CreateUserDefinedRefnumType(IviRefnumInformation.UdrNamespace, RefnumOrTag.Refnum);

        /// <summary>
        /// Exposes IviDefaultType as a serialized data-type property, with the stub type as its
        /// default and a setter that casts the value to NIType.
        /// </summary>
        public static readonly PropertySymbol IviDefaultTypePropertySymbol = Element.ExposeStaticProperty<IviNode>(
            "IviDefaultType",
            (obj) => obj.IviDefaultType,
            (obj, value) => obj.IviDefaultType = (NIType)value,
            PropertySerializers.DataTypeSerializer,
            IviDefaultStubType); // 1.0.0f0

        private IVILVLayerWrapper _iviLvLayerManager = new IVILVLayerWrapper();
        /// <summary>
        /// Each instance starts from the static stub type, and that value stays until
        /// SetOwnedDataType or an export change replaces it.
        /// </summary>
        private NIType _iviDefaultType = IviDefaultStubType;
        private DependencyCollection _dependencies;
    }
}

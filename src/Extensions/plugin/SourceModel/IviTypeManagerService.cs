/*
 * Builds a map from Ivi refnum types to the Ivi refnum types derived from them. It first reads the
 * types already reported on the target when the model loads. It then starts a background discovery
 * that fetches the target's qualified names and scans the target types a second time before
 * setting DiscoveryComplete. Both passes go through AddOneType, and its HashSet values keep a type
 * from being listed twice under the same base when the scan repeats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.SharedControls.ViewModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.VI.SourceModel;


namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    // This service adds all the ivi refnum types that it finds on the target to a dictionary. This dictionary contains the refnum type
    // as the key and a hashset of the refnum types that inherit the key as a value.
    public class IviTypeManagerService :EnvoyService
    {
        public IReadOnlyDictionary<NIType, HashSet<NIType>> InheritanceDictionary
        {
            get{return _inheritanceDictionary;}
        }
        /// <summary>
        /// This is set only after the second scan has finished, so readers can tell whether the
        /// dictionary may still grow.
        /// </summary>
        public bool DiscoveryComplete { get; private set; }
        protected override void OnModelLoaded(Envoy associatedEnvoy)
        {
            //Always call the base implementation first.
            base.OnModelLoaded(associatedEnvoy);
            // When the model is loaded, we take all the loaded signatures on the target and add them to our dictionary. 
            AddTypesOnTargetToDictionary();
            // The discovery runs as a background activity whose task is not awaited, so
            // OnModelLoaded returns before it completes.
            ScheduledActivityManagerExtensions.RunBackgroundActivityAsync(Host.GetSharedExportedValue<IScheduledActivityManager>(), "discover ivi types", DiscoverAllIviTypesAsync)
                .IgnoreAwait();
        }

        private void AddTypesOnTargetToDictionary()
        {
            // The associated envoy is cast to Element in order to query the type notification
            // service. If the service or its TypesOnTarget is missing, the method adds nothing.
            var associatedElement = (Element)AssociatedEnvoy;
            ITypeNotification typeNotification = associatedElement?.QueryService<ITypeNotification>().First();
            var typesOnTarget = typeNotification?.TypesOnTarget?.Select(e => e.GetTypeFromSignatureCache());
            if (typesOnTarget == null)
                return;

            foreach (var type in typesOnTarget)
            {
                AddOneType(type);
            }
        }

        private void AddOneType(NIType type)
        {
            // Ignores types outside the Ivi UDR namespace and the default Ivi class itself.
            if(type.HasRefnumUdrNamespaceAttribute() && type.GetRefnumUdrNamespace() == IviRefnumInformation.UdrNamespace && type.GetRefnumUdrClass() != IviRefnumInformation.IviDefaultClassName)
            {
                var interfaces = type.GetInterfaces();
                NIType baseNodeType = interfaces.FirstOrDefault();
                if (type.IsInterface() && !_inheritanceDictionary.ContainsKey(type))
                {
                    _inheritanceDictionary[type] = new HashSet<NIType>();
                    return;
                }
                if (!baseNodeType.IsUnset())
                {
                    if (_inheritanceDictionary.TryGetValue(baseNodeType, out var derivedTypes))
                    {
                        derivedTypes.Add(type);
                        return;
                    }
                    _inheritanceDictionary[baseNodeType] = new HashSet<NIType> { type };
                    return;
                }
                // A type with no base interface becomes a key with an empty set unless it is
                // already present.
                if (!_inheritanceDictionary.ContainsKey(type))
                {
                    _inheritanceDictionary[type] = new HashSet<NIType>();
                }
            }
        }

        internal async Task DiscoverAllIviTypesAsync()
        {
            var scopeService = ((Element)AssociatedEnvoy).GetTargetScopeService();
            var envoyIndexesUserSettingOptions = new EnvoyIndexesUserSettingOptions { IncludeByReferenceItems = true, OwningScope = scopeService };
            var target = scopeService.Envoy.EnvoyManager;

            // The returned names are not used. The await only makes sure the target's names are
            // loaded before the rescan below reads TypesOnTarget.
            await target.GetAllAbsoluteQualifiedNamesAsync(TypePickerQualifiedNameHelper.DefaultKindAndKey.Kind, TypePickerQualifiedNameHelper.DefaultKindAndKey.Key, envoyIndexesUserSettingOptions);
            
            AddTypesOnTargetToDictionary();
            DiscoveryComplete = true;
        }

        /// <summary>
        /// The dictionary is exposed through the read-only InheritanceDictionary property, but its
        /// sets keep changing as AddOneType adds derived types to them.
        /// </summary>
        private Dictionary<NIType, HashSet<NIType>> _inheritanceDictionary = new Dictionary<NIType, HashSet<NIType>>();
    }
}

/*
 * Builds the command content shown for selected IO name controls and constants in the
 * configuration pane and context menu. Each override runs the base content first and then adds a
 * class-selection drop-down filled from the IVI type manager's inheritance dictionary. Element and
 * selection content also get a filter-settings group. Nothing is added unless the number of IO
 * name view models matches the selection count and is nonzero. While the owning target's type
 * discovery is still running, the class list is rebuilt over and over with a searching entry; once
 * discovery completes, it is rebuilt one last time without that entry.
 */
using NationalInstruments.Controls.Design;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Design;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;
using NationalInstruments.MocCommon.Design;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// A filter group for handling IO Name control configuration commands.
    /// </summary>
    [Export(typeof(IPushCommandContent))]
    public class IviRefnumNameControlFilterGroup : PushCommandContent
    {
        #region Protected Methods

        /// <summary>
        /// Creates command user interface content for an element.
        /// </summary>
        /// <param name="context">The current context.</param>
        public override void CreateCommandContentForElement(ICommandPresentationContext context)
        {
            base.CreateCommandContentForElement(context);
            // Passing false routes the class list into the right-rail group command rather than
            // the context-menu one.
            AddIviCommandContent(context, false);
            AddFilterSettingsCommandContent(context);
        }

        /// <summary>
        /// Creates command user interface content for a selection.
        /// </summary>
        /// <param name="context">The current context.</param>
        public override void CreateCommandContentForSelection(ICommandPresentationContext context)
        {
            base.CreateCommandContentForSelection(context);
            AddIviCommandContent(context, false);
            AddFilterSettingsCommandContent(context);
        }


        /// <summary>
        /// Creates command user interface content for a right-click context menu.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="sourceVisual">The source visual.</param>
        public override void CreateContextMenuContent(ICommandPresentationContext context, PlatformVisual sourceVisual)
        {
            base.CreateContextMenuContent(context, sourceVisual);
            // Context menus get only the class list, not the filter-settings group.
            AddIviCommandContent(context, true);
        }
        #endregion

        #region Methods
        private void AddIviCommandContent(ICommandPresentationContext context, bool isContextMenu)
        {
            // Retrieve current IONameEditor values
            IEnumerable<INameInstanceDataAccessor> ionameViewModels = IviSelectorCommands.GetSelectedIONameElementViewModels(context.Selection);

            // A mixed selection, such as one IO name control plus an unrelated element, or an
            // empty selection, gets no IVI content.
            if (ionameViewModels.Count() != context.Selection.Count() || !(ionameViewModels.Any()))
                return;

            // Only the first view model is inspected, and it is tried as both a control and a
            // constant.
            IONameControlViewModel ionameControlViewModel = ionameViewModels.FirstOrDefault() as IONameControlViewModel;
            IONameConstantViewModel ionameConstantViewModel = ionameViewModels.FirstOrDefault() as IONameConstantViewModel;
            
            // Because only one of these should not be null.
            Element element = null;

            if (ionameControlViewModel != null)
                element = ionameControlViewModel.Element;

            // If both casts succeed, the constant's element wins because it is assigned last.
            if (ionameConstantViewModel != null)
                element = ionameConstantViewModel.Element;

            if (element == null)
                return;

            // With no owning true target scope, the envoy and the dictionary are both null, and
            // UpdateClassDictionaryAsync returns without adding anything.
            Envoy envoy = TargetScopeServiceHelpers.GetOwningTrueTargetScope(element)?.Envoy;

            // This dictionary reference is captured once and passed to every rebuild pass below.
            IReadOnlyDictionary<NIType, HashSet<NIType>> iviClassDictionary = envoy?.QueryService<IviTypeManagerService>().First()?.InheritanceDictionary;

            // The async method runs synchronously up to its first Task.Delay, so the first rebuild
            // is in place when this call returns; later passes run after that delay.
            Task updateClassDict = UpdateClassDictionaryAsync(envoy, context, isContextMenu, iviClassDictionary);
            Task.WhenAll(updateClassDict);
        }

        /// <summary>
        /// The type manager's DiscoveryComplete flag decides whether a pass shows the searching
        /// entry.
        /// </summary>
        internal async Task UpdateClassDictionaryAsync(Envoy targetEnvoy, ICommandPresentationContext context, bool isContextMenu, IReadOnlyDictionary<NIType, HashSet<NIType>> iviClassDictionary)
        {
            if (targetEnvoy == null)
                return;

            // Discovery is polled after each pass, yielding with a one-millisecond delay so the
            // loop does not block the caller.
            while (!targetEnvoy.QueryService<IviTypeManagerService>().First().DiscoveryComplete)
            {
                UpdateIviClassDictionary(context, isContextMenu, iviClassDictionary, true);
                await Task.Delay(1);
            }

            // This final pass passes false, so the searching entry is removed and the full list is
            // rebuilt.
            UpdateIviClassDictionary(context, isContextMenu, iviClassDictionary, false);
        }
    
        private void UpdateIviClassDictionary(ICommandPresentationContext context, bool isContextMenu, IReadOnlyDictionary<NIType, HashSet<NIType>> iviClassDictionary, bool addSearchingForMore)
        {
            // Retrieve current IONameEditor values
            IEnumerable<INameInstanceDataAccessor> ionameViewModels = IviSelectorCommands.GetSelectedIONameElementViewModels(context.Selection);

            // The selection is re-checked on every pass because it may have changed while
            // discovery was running.
            if (ionameViewModels.Count() != context.Selection.Count() || !(ionameViewModels.Any()))
                return;

            using (context.AddConfigurationPaneContent())
            {
                using (context.AddGroup(IviSelectorCommands.IviSelectorGroupCommand))
                {

                    // The container command is chosen by where the content is shown, so menu and
                    // right-rail entries get different unique ids.
                    ICommandEx containerCommand = isContextMenu ? IviSelectorCommands.IviContextMenuSelectClassGroupCommand : IviSelectorCommands.IviRightRailSelectClassGroupCommand;

                    using (context.AddGroup(containerCommand, DropDownButtonLayoutFactory.ForConfigurationPane))
                    {
                        if (addSearchingForMore)
                        {
                            // The searching command's id is parent.ToString() plus the title, so
                            // it matches the key removed in the else branch.
                            context.Add(CreateIviSearchingCommand(IviSelectorCommands.ResearchForMoreMessage, containerCommand).SetParameter(IviSelectorCommands.ResearchForMoreMessage));
                        }
                        else
                        {
                            // The removal key is built the same way as CreateIviSearchingCommand's
                            // UniqueId, using ResearchForMoreMessage as the title.
                            context.Remove(containerCommand.ToString() + IviSelectorCommands.ResearchForMoreMessage);
                        }

                        foreach (KeyValuePair<NIType, HashSet<NIType>> kvp in iviClassDictionary)
                        {
                            // A key with a non-empty set becomes a submenu whose first item is the
                            // key itself, followed by each type in its set. For example, A mapped
                            // to {B, C} gives submenu A holding A, B and C, while D mapped to an
                            // empty set gives a single item D under the container.
                            if (kvp.Value.Count != 0)
                            {
                                // The group and its first child share the title A but get
                                // different ids: container+A for the group and container+A+A for
                                // the child, because the child's parent is the group.
                                ICommandEx groupCommand = CreateIviClassCommand(kvp.Key.GetName(), containerCommand, kvp.Key.IsInterface());
                                using (context.AddGroup(groupCommand, MenuItemFactory.ForConfigurationPane))
                                {
                                    // The selectable item's parameter is the NIType itself, not
                                    // its name.
                                    context.Add(CreateIviClassCommand(kvp.Key.GetName(), groupCommand, kvp.Key.IsInterface()).SetParameter(kvp.Key));
                                    foreach (NIType availableClassType in kvp.Value)
                                    {
                                        context.Add(CreateIviClassCommand(availableClassType.GetName(), groupCommand, availableClassType.IsInterface()).SetParameter(availableClassType));
                                    }
                                }
                            }
                            else
                            {
                                context.Add(CreateIviClassCommand(kvp.Key.GetName(), containerCommand, kvp.Key.IsInterface()).SetParameter(kvp.Key));
                            }
                        }
                    }
                }
            }
        }

        private void AddFilterSettingsCommandContent(ICommandPresentationContext context)
        {
            // Retrieve current IONameEditor Reference
            IEnumerable<INameInstanceDataAccessor> ionameViewModels = IviSelectorCommands.GetSelectedIONameElementViewModels(context.Selection);

            if (ionameViewModels.Count() != context.Selection.Count() || !ionameViewModels.Any())
                return;

            using (context.AddConfigurationPaneContent())
            {
                using (context.AddGroup(IviSelectorCommands.IviFilterSettingsGroupCommand))
                {
                    // Both filter options are added as shared static commands rather than
                    // per-selection instances.
                    context.Add(IviSelectorCommands.AllowUndefinedNamesCommand);
                    context.Add(IviSelectorCommands.AllowMultipleNamesCommand);
                }
            }
        }

        /// <summary>
        /// Creates a label-only entry; its title also forms part of its unique id.
        /// </summary>
        private ICommandEx CreateIviSearchingCommand(string title, ICommandEx parent)
        {
            return new ShellCommandInstance(IviSelectorCommands.IviSearchingCommand)
            {
                UniqueId = parent.ToString() + title,
                PopupMenuParent = parent,
                LabelTitle = title,
            };
        }

        /// <summary>
        /// Interface types are treated as class drivers and get the class-driver images; all other
        /// types get the specific-driver images.
        /// </summary>
        private ICommandEx CreateIviClassCommand(string title, ICommandEx parent, bool isClassDriver)
        {
            PlatformImage imageSmall = isClassDriver ? ResourceHelpers.LoadImage(typeof(IviSelectorCommands), IviSelectorCommands.IviClassDriverSmallImagePath) :
                                                        ResourceHelpers.LoadImage(typeof(IviSelectorCommands), IviSelectorCommands.IviSpecificDriverSmallImagePath);

            PlatformImage imageLarge = isClassDriver ? ResourceHelpers.LoadImage(typeof(IviSelectorCommands), IviSelectorCommands.IviClassDriverLargeImagePath) :
                                                        ResourceHelpers.LoadImage(typeof(IviSelectorCommands), IviSelectorCommands.IviSpecificDriverLargeImagePath);

            // UniqueId is parent.ToString() plus the title, so two types with the same name under
            // one parent would produce the same id.
            return new ShellCommandInstance(IviSelectorCommands.IviSelectClassCommand)
            {
                UniqueId = parent.ToString() + title,
                PopupMenuParent = parent,
                LabelTitle = title,
                SmallImageSource = imageSmall,
                LargeImageSource = imageLarge
            };
        } 
        #endregion
    }
}

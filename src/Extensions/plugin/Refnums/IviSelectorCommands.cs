/*
 * Defines the shell commands that let a user choose the IVI class of a selected IO name control or
 * constant and toggle its filter settings for undefined and multiple names. Each selection relay
 * command pairs an execute delegate with a can-execute delegate. The can-execute side reads the
 * first selected element's current state into the command parameter as a label or check mark, and
 * the execute side changes the model inside a transaction. Choosing a class gives the element a
 * new data type built from the target scope's UDR class, then turns both filter settings on or off
 * depending on whether the class is in the channel-expansion list. The right-rail group command's
 * label is a static field, so every class change and every right-rail can-execute check rewrites
 * the one shared title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.Composition;
using NationalInstruments.Controls;
using NationalInstruments.Controls.Design;
using NationalInstruments.Controls.Shell;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Design;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.MocCommon;
using NationalInstruments.MocCommon.Design;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// All members are static, so the command objects below are built once when the type
    /// initializes and are shared by every caller.
    /// </summary>
    public static class IviSelectorCommands
    {
        /// <summary>
        /// The command initializers further down read these string fields, and C# runs static field
        /// initializers in textual order. These fields must therefore stay declared above the
        /// commands, or those commands would get null labels.
        /// </summary>
        internal static string IviSelectClassLabelTitle = "Select IVI Class";
        internal static string IviSelectorGroupLabelTitle = "IVI Class Selector";
        internal static string IviFilterSettingsGroupLabelTitle = "Filter Settings";
        /// <summary>
        /// Also used as the transaction name in AllowUndefinedNamesExecute, so the label and the
        /// transaction share this text; the multiple-names string below is used the same way.
        /// </summary>
        internal static string AllowUndefinedNames = "Allow Undefined Names";
        internal static string AllowMultipleNames = "Allow Multiple Names";
        /// <summary>
        /// Used as the label of IviSearchingCommand.
        /// </summary>
        public const string ResearchForMoreMessage = "loading more";

        /// <summary>
        /// NIFGEN excluded from this list because adding metadata to NIFGEN channel string confuses
        /// a lot of LabVIEW nodes and VIs.
        /// </summary>
        internal static string[] AllowChannelExpansionClasses = new string[] { "niDigital", "niUsrp" };

        /// <summary>
        /// Fixed relative paths to the 16x16 and 32x32 class-driver icons; the specific-driver pair
        /// below follows the same naming pattern.
        /// </summary>
        internal static string IviClassDriverSmallImagePath
        {
            get
            {
                return "Refnums/Resources/Icon/Ivi_Class_Driver_16x16.png";
            }
        }

        internal static string IviClassDriverLargeImagePath
        {
            get
            {
                return "Refnums/Resources/Icon/Ivi_Class_Driver_32x32.png";
            }
        }

        internal static string IviSpecificDriverSmallImagePath
        {
            get
            {
                return "Refnums/Resources/Icon/Ivi_Specific_Driver_16x16.png";
            }
        }

        internal static string IviSpecificDriverLargeImagePath
        {
            get
            {
                return "Refnums/Resources/Icon/Ivi_Specific_Driver_32x32.png";
            }
        }

        /// <summary>
        /// Search selection for all IONameControl/IONameConstant model objects
        /// </summary>
        /// <returns>The selected IVI IO name view models that support configuration</returns>
        public static IEnumerable<INameInstanceDataAccessor> GetSelectedIONameElementViewModels(IEnumerable<IViewModel> selection)
        {
            // Keeps only view models that expose instance data, belong to the IVI UDR namespace,
            // and pass SupportsConfiguration. ToArray evaluates the filter once, so a caller's
            // FirstOrDefault does not run the query again. The result may be empty, and callers
            // treat that as having nothing to configure.
            return selection.OfType<INameInstanceDataAccessor>().Where(vm => vm.InstanceData.UdrNamespace == IviRefnumInformation.UdrNamespace && SupportsConfiguration(vm as IElementViewModel)).ToArray();
        }

        /// <summary>
        /// Whether the Element supports shell selection commands. Exclude them for exposed terminals.
        /// </summary>
        /// <param name="viewModel">View model being tested for configurability</param>
        /// <returns>True if shell selection commands are applicable to the element, returns False otherwise</returns>
        public static bool SupportsConfiguration(IElementViewModel viewModel)
        {
            // A null view model, or an element that is not directional, gives true. Only elements
            // whose directionality is Input are excluded. For example, an IO name terminal marked
            // Input returns false.
            var directionalControl = viewModel?.Element as IDirectionalControl;
            return directionalControl == null || directionalControl.Directionality != Directionality.Input;
        }

        // Right Rail/Context Menu/Toolbar options
        private static bool RightRailCanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            // Only the first selected element is considered; an empty selection disables the
            // group.
            var currentSelection = selection.FirstOrDefault();
            if (currentSelection == null)
                return false;

            // Starts from the generic prompt and replaces it with the element's class name only
            // when that class differs from the default class name. If the class equals the
            // default, the menu keeps reading "Select IVI Class".
            var title = IviSelectClassLabelTitle;
            if (currentSelection.Model is IONameControlModel && !((IONameControlModel)currentSelection.Model).UdrClass.Equals(IviRefnumInformation.IviDefaultClassName))
                title = ((IONameControlModel)currentSelection.Model).UdrClass;
            if (currentSelection.Model is IONameConstant && !((IONameConstant)currentSelection.Model).UdrClass.Equals(IviRefnumInformation.IviDefaultClassName))
                title = ((IONameConstant)currentSelection.Model).UdrClass;
            // Writing the title here, during the can-execute check, is what refreshes the group
            // label whenever the selection changes.
            parameter.LabelTitle = title;
            return true;
        }

        /// <summary>
        /// Indicates whether the command can currently be executed based on the model objects in the selection.
        /// </summary>
        /// <param name="parameter">The command parameter whose value should be updated in this method</param>
        /// <param name="selection">Contextual selection of model objects.</param>
        /// <param name="host">A reference to the composition host.</param>
        /// <param name="site">A reference to the site of the editing host.</param>
        /// <returns>Always true; checks the entry matching the class of the selected element.</returns>
        private static bool CanSelectClass(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            var currentSelection = selection.FirstOrDefault();
            // For a class entry, the parameter carries the NIType of the class that the entry
            // stands for; other parameter values leave the check state untouched.
            var p = parameter.Parameter;
            if (p is NIType)
            {
                // Only the last segment of the qualified name is compared. The comparison with
                // UdrClass is an ordinal, case-sensitive string equality.
                var currentUdr = ((NIType)p).GetTypeDefinitionQualifiedName().Last;

                // Check and Uncheck the corresponding Class
                var checkableParameter = parameter as ICheckableCommandParameter;
                if(checkableParameter != null)
                {
                    // Marks the entry as checked exactly when its class name matches the selected
                    // element's current class, so one entry in the list shows as checked.
                    if (currentSelection.Model is IONameControlModel)
                        checkableParameter.IsChecked = currentUdr == ((IONameControlModel)currentSelection.Model).UdrClass;   // Check what the current class is
                    if (currentSelection.Model is IONameConstant)
                        checkableParameter.IsChecked = currentUdr == ((IONameConstant)currentSelection.Model).UdrClass;   // Check what the current class is
                }
            }
            // Returns true whatever the selection, so every class entry stays enabled.
            return true;
        }

        /// <summary>
        /// Changes the IONameControl/IONameConstant class to be the selected class
        /// </summary>
        /// <param name="parameter">The command parameter whose value should be updated in this method and passed to the command execute function</param>
        /// <param name="selection">Contextual selection of model objects.</param>
        /// <param name="host">A reference to the composition host.</param>
        /// <param name="site">A reference to the site of the editing host.</param>
        private static void SelectClass(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            // Like the other handlers, this acts only on the first selected element.
            var currentSelection = selection.FirstOrDefault();
            if(currentSelection != null)
            {
                var nameControl = currentSelection.Model as IONameControlModel;
                var nameConstant = currentSelection.Model as IONameConstant;

                // The parent scope, taken as a target scope, is used below to resolve the UDR
                // class from its qualified name.
                var targetScope = nameControl?.ParentScope as ITargetScope ?? nameConstant?.ParentScope as ITargetScope;

                // If the model is neither a control nor a constant, nameConstant is null and this line
                // throws.
                var transactionManager = nameControl?.TransactionManager ?? nameConstant.TransactionManager;
                // The transaction name records whether a control or a constant was changed.
                var transactionString = nameControl != null ? "Change IVI IONameControl UDR class and data type" : "Change IVI IONameConstant UDR class and data type";

                var p = parameter.Parameter;
                // Any parameter that is not an NIType does nothing and opens no transaction.
                if(p is NIType)
                {
                    using (var transaction = transactionManager.BeginTransaction(transactionString))
                    {
                        // The full qualified name is used to look up the class, while only its
                        // last segment becomes the base name and the key for the channel-expansion
                        // test.
                        var udr = ((NIType)p).GetTypeDefinitionQualifiedName();
                        var newBaseName = ((NIType)p).GetTypeDefinitionQualifiedName().Last;
                        // Each class change builds a fresh data type from the resolved UDR class
                        // instead of reusing the element's old type.
                        var newDataType = targetScope.GetUdrClass(udr).CreateType();

                        if(nameControl != null)
                        {
                            // Type-definition dependencies are attached to the new type for this
                            // control before the type is assigned to DataType.
                            TypeDefinitionSupport.SetTypeDefinitionDependencies(newDataType, nameControl);
                            nameControl.DataType = newDataType;
                            // Only controls get a panel base name; the constant branch below has
                            // no matching step.
                            nameControl.ToPanelControl().BaseName = newBaseName;
                            // Classes that support channel expansion allow undefined and multiple names
                            if (AllowChannelExpansionSupport(newBaseName))
                            {
                                // A channel-expansion class turns on undefined values and
                                // concatenated formatted multiple selection. Any other class
                                // resets both to off. Because of this, changing the class always
                                // overwrites filter settings the user set earlier.
                                nameControl.AllowUndefinedValues = true;
                                nameControl.MultipleSelectionMode = MultipleSelectionModes.ConcatenatedFormattedString;
                            }
                            else
                            {
                                nameControl.AllowUndefinedValues = false;
                                nameControl.MultipleSelectionMode = MultipleSelectionModes.None;
                            }
                        }
                        if(nameConstant != null)
                        {
                            // Mirrors the control branch for constants, apart from the base name.
                            TypeDefinitionSupport.SetTypeDefinitionDependencies(newDataType, nameConstant);
                            nameConstant.DataType = newDataType;
                            // Classes that support channel expansion allow undefined and multiple names
                            if (AllowChannelExpansionSupport(newBaseName))
                            {
                                nameConstant.AllowUndefinedValues = true;
                                nameConstant.MultipleSelectionMode = MultipleSelectionModes.ConcatenatedFormattedString;
                            }
                            else
                            {
                                nameConstant.AllowUndefinedValues = false;
                                nameConstant.MultipleSelectionMode = MultipleSelectionModes.None;
                            }
                        }

                        // Update Menu Title...
                        IviRightRailSelectClassGroupCommand.LabelTitle = newBaseName;
                        // The commit comes last, so the data type, base name and both filter
                        // settings form one transaction.
                        transaction.Commit();
                    }
                }               
            }
        }

        ///////////////////////////
        // Selection Filter Settings
        ///////////////////////////        
        // Group
        public static readonly ICommandEx IviFilterSettingsGroupCommand = new ShellSelectionRelayCommand(null)
        {
            LabelTitle = IviFilterSettingsGroupLabelTitle,
            UniqueId = "NI.IviFilterSettings:IviFilterSettingsGroupCommand",
            Weight = 0.11
        };

        // Allow Undefined Names
        internal static readonly ICommandEx AllowUndefinedNamesCommand = new ShellSelectionRelayCommand(AllowUndefinedNamesExecute, AllowUndefinedNamesCanExecute)
        {
            UIType = "checkBox",
            LabelTitle = AllowUndefinedNames,
            UniqueId = "NI.IviFilterSettings:AllowUndefinedNames"
        };

        /// <summary>
        /// Returns false when no configurable IVI element is selected, which disables the checkbox.
        /// Otherwise it copies the element's AllowUndefinedValues into the check state.
        /// </summary>
        private static bool AllowUndefinedNamesCanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            var element = GetSelectedIONameElementViewModels(selection).FirstOrDefault();
            if (element == null) return false;

            var isChecked = false;
            // Control view models expose their model through Model, while constant view models
            // expose it through Literal, so the two cases are read in different ways.
            if (element is IONameControlViewModel)
            {
                var udrVM = element as IONameControlViewModel;
                if (udrVM.Model is IONameControlModel)
                    isChecked = ((IONameControlModel)udrVM.Model).AllowUndefinedValues;
            }
            else if (element is IONameConstantViewModel)
            {
                var ionConstantVM = element as IONameConstantViewModel;
                if (ionConstantVM.Literal is IONameConstant)
                    isChecked = ((IONameConstant)ionConstantVM.Literal).AllowUndefinedValues;
            }
            // The check state is written even when neither branch matched, and in that case it
            // stays false.
            CheckableCommandParameter.SetChecked(parameter, isChecked);

            return true;
        }

        private static void AllowUndefinedNamesExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            var element = GetSelectedIONameElementViewModels(selection).FirstOrDefault();
            if (element == null) return;

            // If the parameter carries no check state, the setting is treated as unchecked and
            // undefined values are turned off.
            var isChecked = CheckableCommandParameter.IsCheckedOrDefault(parameter, false);
            // The change is wrapped in a transaction named after the checkbox label.
            using (var transaction = element.TransactionManager.BeginTransaction(AllowUndefinedNames))
            {
                if (element is IONameControlViewModel)
                {
                    var udrVM = element as IONameControlViewModel;
                    if (udrVM.Model is IONameControlModel)
                        ((IONameControlModel)udrVM.Model).AllowUndefinedValues = isChecked;
                }
                else if (element is IONameConstantViewModel)
                {
                    var ionConstantVM = element as IONameConstantViewModel;
                    if (ionConstantVM.Literal is IONameConstant)
                        ((IONameConstant)ionConstantVM.Literal).AllowUndefinedValues = isChecked;
                }
                transaction.Commit();
            }
        }

        // Allow Multiple Names
        internal static readonly ICommandEx AllowMultipleNamesCommand = new ShellSelectionRelayCommand(AllowMultipleNamesExecute, AllowMultipleNamesCanExecute)
        {
            UIType = "checkBox",
            LabelTitle = AllowMultipleNames,
            UniqueId = "NI.IviFilterSettings:AllowMultipleNames"
        };

        /// <summary>
        /// Unlike the undefined-names checkbox, this one is enabled only for channel-expansion
        /// classes, though its check state is still updated before the method returns.
        /// </summary>
        private static bool AllowMultipleNamesCanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            var element = GetSelectedIONameElementViewModels(selection).FirstOrDefault();
            if (element == null) return false;

            var isChecked = false;
            // If neither branch matches, the class stays empty, AllowChannelExpansionSupport
            // returns false, and the checkbox is disabled.
            var udrClass = string.Empty;
            if (element is IONameControlViewModel)
            {
                var udrVM = element as IONameControlViewModel;
                if (udrVM.Model is IONameControlModel)
                {
                    // Any mode other than None counts as checked.
                    isChecked = AllowsMultipleSelection(((IONameControlModel)udrVM.Model).MultipleSelectionMode);
                    udrClass = ((IONameControlModel)udrVM.Model).UdrClass;
                }
            }
            else if (element is IONameConstantViewModel)
            {
                var ionConstantVM = element as IONameConstantViewModel;
                if (ionConstantVM.Literal is IONameConstant)
                {
                    isChecked = AllowsMultipleSelection(((IONameConstant)ionConstantVM.Literal).MultipleSelectionMode);
                    udrClass = ((IONameConstant)ionConstantVM.Literal).UdrClass;
                }
            }
            CheckableCommandParameter.SetChecked(parameter, isChecked);

            // Check to see if class is included in list
            return AllowChannelExpansionSupport(udrClass);
        }

        private static void AllowMultipleNamesExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            var element = GetSelectedIONameElementViewModels(selection).FirstOrDefault();
            if (element == null) return;

            // Missing check state defaults to false, which maps to MultipleSelectionModes.None.
            var isChecked = CheckableCommandParameter.IsCheckedOrDefault(parameter, false);
            using (var transaction = element.TransactionManager.BeginTransaction(AllowMultipleNames))
            {
                if (element is IONameControlViewModel)
                {
                    var udrVM = element as IONameControlViewModel;
                    if (udrVM.Model is IONameControlModel)
                        ((IONameControlModel)udrVM.Model).MultipleSelectionMode = GetMultipleSelectionMode(isChecked);
                }
                else if (element is IONameConstantViewModel)
                {
                    var ionConstantVM = element as IONameConstantViewModel;
                    if (ionConstantVM.Literal is IONameConstant)
                        ((IONameConstant)ionConstantVM.Literal).MultipleSelectionMode = GetMultipleSelectionMode(isChecked);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// The inverse of GetMultipleSelectionMode for the two modes these commands write.
        /// </summary>
        private static bool AllowsMultipleSelection(MultipleSelectionModes selectionMode)
        {
            return selectionMode != MultipleSelectionModes.None;
        }

        private static MultipleSelectionModes GetMultipleSelectionMode(bool allowsMultipleSelection)
        {
            // Maps true to ConcatenatedFormattedString and false to None, the same pair
            // SelectClass uses.
            return allowsMultipleSelection ? MultipleSelectionModes.ConcatenatedFormattedString : MultipleSelectionModes.None;
        }

        /// <summary>
        /// A linear scan of AllowChannelExpansionClasses, which currently holds two entries.
        /// </summary>
        private static bool AllowChannelExpansionSupport(string currentClass)
        {
            foreach (var expansionClass in AllowChannelExpansionClasses)
            {
                // The match is ordinal and ignores case, so a class named in any mix of upper and
                // lower case letters still matches its list entry.
                if (currentClass.Equals(expansionClass, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }


        ///////////////////////////
        // Selector
        ///////////////////////////        
        // Group
        public static readonly ICommandEx IviSelectorGroupCommand = new ShellSelectionRelayCommand(null)
        {
            LabelTitle = IviSelectorGroupLabelTitle,
            UniqueId = "NI.IviSelectorCommands:IviSelectorGroupCommand",
            Weight = 0.10
        };

        // Searching
        public static readonly ICommandEx IviSearchingCommand = new ShellSelectionRelayCommand(null, null)
        {
            LabelTitle = ResearchForMoreMessage,
            UniqueId = "NI.IviSearchingCommands:IviSearchingCommand",
            Weight = 0.11
        };

        ///////////////////////////
        // Context Menu
        ///////////////////////////
        public static readonly ICommandEx IviContextMenuSelectClassGroupCommand = new ShellSelectionRelayCommand(null)
        {
            LabelTitle = IviSelectClassLabelTitle,
            UniqueId = "NI.IviContextMenuSelectorCommands:IviContextMenuSelectClassGroupCommand",
        };

        ///////////////////////////
        // Right Rail Menu
        ///////////////////////////
        // Select Class Menu
        public static readonly ICommandEx IviRightRailSelectClassGroupCommand = new ShellSelectionRelayCommand(null, RightRailCanExecute)
        {
            LabelTitle = IviSelectClassLabelTitle,
            UniqueId = "NI.IviRightRailSelectorCommands:IviRightRailSelectClassGroupCommand"
        };


        ///////////////////////////
        // Select Class Ribbon
        ///////////////////////////        
        // Select Class Button (Bring Up Panel)
        public static readonly ICommandEx IviSelectClassCommand = new ShellSelectionRelayCommand(SelectClass, CanSelectClass)
        {
            UniqueId = "NI.IviSelectClassRibbonCommand:IviSelectClassCommand",
            Weight = 0.12
        };
    }
}

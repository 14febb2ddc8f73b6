/*
 * Tests for the IVI refnum selector, driven through SelectorEditor. Each test builds an editor
 * from a freshly composed Host, a list of refnum types known at once, a list that appears only
 * after CompleteDiscovery, and a mode string ("control" or "constant") that picks the element
 * type. Commands go through editor.Execute. Menus are read back from the recording pane and
 * context menu contexts with Titles, and the element's data type, name, filter settings and undo
 * stack are then checked.
 */
using System.Linq;
using IviPluginExample;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace IviPlugin.Tests
{
    public class SelectorTests
    {
        private static readonly NIType IviDmm = Host.ParseType("IviDmm");
        /// <summary>
        /// "Name:Class" parses to a specific whose class is IviDmm.
        /// </summary>
        private static readonly NIType Ag34401 = Host.ParseType("Ag34401:IviDmm");
        /// <summary>
        /// A class that no specific in these tests implements.
        /// </summary>
        private static readonly NIType NiDigital = Host.ParseType("niDigital");
        /// <summary>
        /// Appending a class name to this id addresses that class's submenu, as the discovery test
        /// does with "IviDmm".
        /// </summary>
        private static readonly string PaneMenu = IviSelectorCommands.IviRightRailSelectClassGroupCommand.UniqueId;
        private static readonly string ContextMenu = IviSelectorCommands.IviContextMenuSelectClassGroupCommand.UniqueId;

        [Fact]
        public void DictionaryHoldsEachClassWithItsSpecificsAndSkipsIviDefault()
        {
            // A second specific of IviDmm, so its dictionary entry must hold more than one type.
            NIType hp3458 = Host.ParseType("Hp3458:IviDmm");
            using (var editor = new SelectorEditor(Host.Compose(), new[] { Ag34401, IviDmm, hp3458, NiDigital }, new NIType[0], "control"))
            {
                // Single also checks that the editor's target exposes exactly one type manager
                // service.
                var dictionary = editor.Target.QueryService<IviTypeManagerService>().Single().InheritanceDictionary;

                // Keys and values are sorted by name so the checks do not depend on insertion
                // order.
                Assert.Equal(new[] { IviDmm, NiDigital }, dictionary.Keys.OrderBy(k => k.GetName()));
                Assert.Equal(new[] { Ag34401, hp3458 }, dictionary[IviDmm].OrderBy(t => t.GetName()));
                // A class with no specifics still gets a key, mapped to an empty collection.
                Assert.Empty(dictionary[NiDigital]);
            }
        }

        [Fact]
        public void ClassMenuShowsLoadingMoreUntilDiscoveryCompletes()
        {
            // Only niDigital is known up front. IviDmm and Ag34401 arrive when discovery
            // completes.
            using (var editor = new SelectorEditor(Host.Compose(), new[] { NiDigital }, new[] { IviDmm, Ag34401 }, "control"))
            {
                // While discovery is pending, both menus put a "loading more" entry ahead of the
                // classes known so far.
                Assert.Equal(new[] { "loading more", "niDigital" }, Titles(editor, editor.Pane, PaneMenu));
                Assert.Equal(new[] { "loading more", "niDigital" }, Titles(editor, editor.Menu, ContextMenu));

                editor.CompleteDiscovery();

                // Once discovery is done the placeholder is gone, and the discovered class follows
                // the one known before.
                Assert.Equal(new[] { "niDigital", "IviDmm" }, Titles(editor, editor.Pane, PaneMenu));
                Assert.Equal(new[] { "niDigital", "IviDmm" }, Titles(editor, editor.Menu, ContextMenu));
                // A class submenu lists the class itself first, then its specifics.
                Assert.Equal(new[] { "IviDmm", "Ag34401" }, Titles(editor, editor.Pane, PaneMenu + "IviDmm"));
                Assert.Null(editor.Menu.Find(IviSelectorCommands.IviFilterSettingsGroupCommand.UniqueId));
            }
        }

        [Fact]
        public void ChoosingAClassRetypesRenamesAndResetsTheFilterSettings()
        {
            using (var editor = Discovered("control"))
            {
                var control = (IONameControlModel)editor.Element;

                Assert.True(editor.Execute(editor.FindClassEntry(NiDigital), null));

                Assert.Equal(NiDigital, control.DataType);
                Assert.Equal("niDigital", control.ToPanelControl().BaseName);
                Assert.Equal("niDigital", editor.Pane.Evaluate(IviSelectorCommands.IviRightRailSelectClassGroupCommand).Title);
                // Retyping, renaming and resetting the filters form one undo entry.
                Assert.Single(control.TransactionManager.UndoStack);
                // Choosing a class turns both filter toggles on and enables them.
                Assert.All(editor.Toggles.Select(editor.Pane.Evaluate), s => Assert.True(s.IsEnabled && s.IsChecked == true));

                Assert.True(editor.Execute(editor.FindClassEntry(Ag34401), null));

                Assert.Equal("Ag34401", control.UdrClass);
                Assert.Equal(Ag34401, control.DataType);
                Assert.Equal("Ag34401", control.ToPanelControl().BaseName);
                // Choosing a specific clears both settings, so the toggles below read unchecked.
                Assert.False(control.AllowUndefinedValues);
                Assert.Equal(MultipleSelectionModes.None, control.MultipleSelectionMode);
                Assert.Equal(new bool?[] { false, false }, editor.Toggles.Select(t => editor.Pane.Evaluate(t).IsChecked));
            }
        }

        [Fact]
        public void TogglesSetTheFilterSettingsAndMultipleNamesOnlyForChannelExpansion()
        {
            using (var editor = Discovered("constant"))
            {
                var constant = (IONameConstant)editor.Element;
                ICommandEx[] toggles = editor.Toggles.ToArray();
                editor.Execute(editor.FindClassEntry(NiDigital), null);

                // Toggle 0 drives AllowUndefinedValues and toggle 1 drives MultipleSelectionMode.
                Assert.True(editor.Execute(toggles[0], false));
                Assert.True(editor.Execute(toggles[1], false));

                Assert.False(constant.AllowUndefinedValues);
                Assert.Equal(MultipleSelectionModes.None, constant.MultipleSelectionMode);

                editor.Execute(editor.FindClassEntry(IviDmm), null);
                Assert.True(editor.Execute(toggles[0], true));
                // For IviDmm, Execute returns false on toggle 1 and leaves MultipleSelectionMode
                // at None, while toggle 0 is still applied.
                Assert.False(editor.Execute(toggles[1], true));

                Assert.True(constant.AllowUndefinedValues);
                Assert.Equal(MultipleSelectionModes.None, constant.MultipleSelectionMode);
            }
        }

        /// <summary>
        /// IviDmm is known at once, and Ag34401 and niDigital come from discovery, which has
        /// already completed on return. The caller disposes the editor.
        /// </summary>
        private static SelectorEditor Discovered(string mode)
        {
            var editor = new SelectorEditor(Host.Compose(), new[] { IviDmm }, new[] { Ag34401, NiDigital }, mode);
            editor.CompleteDiscovery();
            return editor;
        }

        private static string[] Titles(SelectorEditor editor, RecordingCommandPresentationContext context, string menuId)
        {
            // Reads the menu on the editor through Invoke and returns the children's label titles
            // in menu order.
            return editor.Invoke(() => context.Find(menuId).Children.Select(n => n.Command.LabelTitle).ToArray());
        }
    }
}

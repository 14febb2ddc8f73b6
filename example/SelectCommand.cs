/*
 * Drives the plug-in's IVI class selector from the command line and prints what a user would see.
 * SelectCommand.Run parses the class to choose and the target's types, and builds a
 * SelectorEditor. It prints the configuration pane and context menu before and after discovery,
 * runs the class entry for the chosen type, then flips each filter setting, describing the element
 * after each step. SelectorEditor owns one ScheduledActivityManager and one HostDispatcher. It
 * registers the manager in the host's container, binds services and asks the exported command
 * content on the dispatcher thread, and holds background activities until CompleteDiscovery
 * releases them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Controls.Design;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums;
using NationalInstruments.MocCommon.Design;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace IviPluginExample
{
    /// <summary>
    /// select &lt;control|constant|mixed&gt; &lt;class to choose&gt; &lt;type&gt; ...: the IVI class selector of a
    /// selected I/O name control or constant on a target holding the types (the first one loaded,
    /// the others found by discovery).
    /// </summary>
    public static class SelectCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            // args[0] is the mode and args[1] the class to choose; every later argument is a
            // target type, and with none the target holds only IviDefault.
            NIType chosen = Host.ParseType(args[1]);
            NIType[] types = args.Skip(2).Select(Host.ParseType).ToArray();
            // The first type is added as loaded, and the rest only as unloaded types that
            // discovery has to find.
            using (var editor = new SelectorEditor(host, types.Take(1), types.Skip(1), args[0]))
            {
                output.WriteLine("Target: IviDefault, " + string.Join(", ", types.Take(1)) + " loaded; "
                    + string.Join(", ", types.Skip(1)) + " left for discovery; services: " + string.Join(", ", editor.Target.Services.OfType<EnvoyService>().Select(s => s.GetType().Name)));
                // Every selected view model's element is described, so mixed mode prints two.
                output.WriteLine("Selected: " + string.Join(", ", editor.Pane.Selection.Select(vm => Describe((Element)vm.Model))));
                // Activities are still held here, so these two prints show the menus before
                // discovery; the class lookup below comes after CompleteDiscovery so that entries
                // for unloaded types can be in the pane.
                editor.Print(output, "Configuration pane, discovery under way", editor.Pane);
                editor.Print(output, "Context menu, discovery under way", editor.Menu);
                editor.CompleteDiscovery();
                editor.Print(output, "Configuration pane, discovery complete", editor.Pane);
                editor.Print(output, "Context menu, discovery complete", editor.Menu);

                // Only the pane is searched, not the context menu.
                ICommandEx entry = editor.FindClassEntry(chosen);
                if (entry == null)
                {
                    output.WriteLine("No class menu entry for " + chosen + ": nothing to choose.");
                    return;
                }
                // No check state is passed, as for a plain menu item.
                editor.Execute(entry, null);
                output.WriteLine("Chose \"" + entry.LabelTitle + "\": " + Describe(editor.Element));
                editor.Print(output, "Configuration pane", editor.Pane);
                // Toggles returns an array taken when the loop starts.
                foreach (ICommandEx toggle in editor.Toggles)
                {
                    // Flips the shown state, with an unset state counted as unchecked: null or
                    // false gives true, and true gives false.
                    bool isChecked = editor.Pane.Evaluate(toggle).IsChecked != true;
                    // False means the toggle was disabled and its handler did not run.
                    bool ran = editor.Execute(toggle, isChecked);
                    output.WriteLine("Toggled \"" + toggle.LabelTitle + "\" to " + isChecked + (ran ? "" : " (disabled: not run)") + ": " + Describe(editor.Element));
                }
                editor.Print(output, "Configuration pane", editor.Pane);
            }
        }

        /// <summary>The element's class, type, base name, filter settings, type definition and last undo step.</summary>
        public static string Describe(Element element)
        {
            // Anything that is not an IONameControlModel is described as a constant.
            var control = element as IONameControlModel;
            var constant = element as IONameConstant;
            string text = control != null
                ? "I/O name control UdrClass " + control.UdrClass + ", DataType " + control.DataType + ", BaseName " + control.ToPanelControl().BaseName
                    + ", AllowUndefinedValues " + control.AllowUndefinedValues + ", MultipleSelectionMode " + control.MultipleSelectionMode
                : "I/O name constant UdrClass " + constant.UdrClass + ", DataType " + constant.DataType
                    + ", AllowUndefinedValues " + constant.AllowUndefinedValues + ", MultipleSelectionMode " + constant.MultipleSelectionMode;
            TypeDefinitionDependency dependency = TypeDefinitionSupport.GetTypeDefinitionDependency(element);
            if (dependency != null)
            {
                text += ", depends on " + dependency.TargetName;
            }
            // An element with no transaction manager reports no undo step.
            Transaction last = element.TransactionManager?.UndoStack.LastOrDefault();
            return last == null ? text : text + ", undo \"" + last.Name + "\"";
        }
    }

    /// <summary>
    /// The editor as the host runs it for the class selector: a target with the plug-in's envoy
    /// services, a selected I/O name control or constant on it, and the exported command content
    /// asked for the configuration pane and the context menu. Editor work runs on one dispatcher
    /// thread; background activities are held until <see cref="CompleteDiscovery"/>. Use one
    /// editor per <see cref="Host"/>.
    /// </summary>
    public sealed class SelectorEditor : IDisposable
    {
        /// <summary>
        /// Each of the three waits in CompleteDiscovery gets this long on its own, so it can take
        /// up to three times this before failing.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly ScheduledActivityManager _manager = new ScheduledActivityManager();
        private readonly HostDispatcher _dispatcher = new HostDispatcher();

        /// <param name="mode">control, constant, or mixed (the control beside a Visa.Instr control).</param>
        public SelectorEditor(Host host, IEnumerable<NIType> loadedTypes, IEnumerable<NIType> unloadedTypes, string mode)
        {
            // Registers this editor's manager in the shared container, so parts that import
            // IScheduledActivityManager get this manager and its holding.
            host.Container.ComposeExportedValue<IScheduledActivityManager>(_manager);
            var composition = new CompositionHost(host.Container);
            NIType iviDefault = Host.ParseType("IviDefault");

            Target = new Envoy(new QualifiedName(new[] { "Target" }));
            Target.MakeRoot(new TransactionManager());
            // IviDefault is added before any type given on the command line.
            var scope = new TargetScopeService(Target);
            scope.AddType(iviDefault);
            foreach (NIType type in loadedTypes)
            {
                scope.AddType(type);
            }
            foreach (NIType type in unloadedTypes)
            {
                scope.AddUnloadedType(type);
            }
            // Factories whose ServiceType metadata is INameControlProvider are left out; all the
            // others are bound to the target.
            EnvoyServiceFactory[] factories = host.GetExports<EnvoyServiceFactory>()
                .Where(e => (Type)e.Metadata["ServiceType"] != typeof(INameControlProvider))
                .Select(e => e.Value).ToArray();
            // Held before binding, so activities scheduled while services bind and the model loads
            // wait until CompleteDiscovery. Binding on the dispatcher makes it the current
            // synchronization context, so those activities are later posted back to that thread.
            _manager.HoldActivities();
            _dispatcher.Invoke(() =>
            {
                Target.BindServices(factories, composition);
                Target.LoadModel();
            });

            // The control or constant sits under an owner element that is a child of the target.
            var owner = new Element();
            Target.AddChild(owner);
            var selection = new List<IViewModel>();
            // Any mode other than "constant" creates a control, so "mixed" does too.
            if (mode == "constant")
            {
                var constant = (IONameConstant)Placement.CreateConstant(host, iviDefault);
                owner.AddChild(constant);
                selection.Add(new IONameConstantViewModel(constant));
                Element = constant;
            }
            else
            {
                var control = (IONameControlModel)Placement.CreateControl(host, iviDefault);
                owner.AddChild(control);
                selection.Add(new IONameControlViewModel(control));
                Element = control;
            }
            // Mixed adds a second control of type Visa.Instr, so commands see a selection of two
            // elements of different types.
            if (mode == "mixed")
            {
                var other = IONameControlModel.Create(ElementCreateInfo.ForNew);
                other.DataType = Host.ParseType("Visa.Instr");
                owner.AddChild(other);
                selection.Add(new IONameControlViewModel(other));
            }

            // Pane and Menu get the same selection and composition host; each copies the list when
            // it is constructed.
            Pane = new RecordingCommandPresentationContext(selection, composition);
            Menu = new RecordingCommandPresentationContext(selection, composition);
            IPushCommandContent[] contents = host.GetExports<IPushCommandContent>().Select(e => e.Value).ToArray();
            // Content is asked on the dispatcher, so any activity it schedules is posted to that
            // thread too.
            _dispatcher.Invoke(() =>
            {
                foreach (IPushCommandContent content in contents)
                {
                    content.CreateCommandContentForSelection(Pane);
                    content.CreateContextMenuContent(Menu, null);
                }
            });
        }

        /// <summary>The target's envoy.</summary>
        public Envoy Target { get; }

        /// <summary>The selected I/O name control or constant of the IVI type.</summary>
        public Element Element { get; }

        /// <summary>The configuration pane of the selection.</summary>
        public RecordingCommandPresentationContext Pane { get; }

        /// <summary>The context menu of the selection.</summary>
        public RecordingCommandPresentationContext Menu { get; }

        /// <summary>The commands of the pane's Filter Settings group.</summary>
        public IEnumerable<ICommandEx> Toggles
        {
            get
            {
                // Looked up in the pane only; an empty sequence when the group is absent,
                // otherwise a copy of the group's commands.
                CommandTreeNode group = Pane.Find(IviSelectorCommands.IviFilterSettingsGroupCommand.UniqueId);
                return group == null ? Enumerable.Empty<ICommandEx>() : group.Children.Select(n => n.Command).ToArray();
            }
        }

        /// <summary>Lets discovery run, and waits for it and for the menus' last rebuild.</summary>
        public void CompleteDiscovery()
        {
            // WaitForActivities runs on the calling thread, not the dispatcher thread that the
            // activities are posted to, as it requires.
            _manager.ReleaseActivities();
            // Each entry id is its class group's id with the research message appended; discovery
            // counts as done once neither the pane nor the menu has it, with no group left open
            // mid-add.
            string paneEntry = IviSelectorCommands.IviRightRailSelectClassGroupCommand.UniqueId + IviSelectorCommands.ResearchForMoreMessage;
            string menuEntry = IviSelectorCommands.IviContextMenuSelectClassGroupCommand.UniqueId + IviSelectorCommands.ResearchForMoreMessage;
            if (!_manager.WaitForActivities(Timeout) || !Pane.WaitUntil(() => Pane.Find(paneEntry) == null, Timeout)
                || !Menu.WaitUntil(() => Menu.Find(menuEntry) == null, Timeout))
            {
                // A timeout in any one of the three waits ends here.
                throw new TimeoutException("Discovery did not complete.");
            }
        }

        /// <summary>The pane's class menu entry that carries <paramref name="type"/>, or null.</summary>
        public ICommandEx FindClassEntry(NIType type)
        {
            // Searches command nodes in Commands' order; the first whose parameter is an NIType
            // equal to type wins.
            return Commands(Pane.Nodes).FirstOrDefault(c => c.Parameter is NIType && (NIType)c.Parameter == type);
        }

        /// <summary>Runs a command on the selection as a click does; false when it is disabled.</summary>
        public bool Execute(ICommandEx command, bool? isChecked)
        {
            // Runs on the dispatcher thread, where the content was created; returns false without
            // running when the command's can-execute handler refuses.
            return Invoke(() => Pane.Execute(command, isChecked));
        }

        /// <summary>Runs <paramref name="function"/> on the editor's thread, between menu rebuilds.</summary>
        public T Invoke<T>(Func<T> function) => _dispatcher.Invoke(function);

        public void Print(TextWriter output, string title, RecordingCommandPresentationContext context)
        {
            // " nothing" is written when the context has no top-level nodes.
            output.WriteLine(title + ":" + (context.Nodes.Count == 0 ? " nothing" : ""));
            // Writing runs on the dispatcher because it calls each command's can-execute handler.
            _dispatcher.Invoke(() => context.WriteTree(output));
        }

        public void Dispose()
        {
            // Held activities are released first, so none is left waiting on the gate; the
            // dispatcher then stops taking new work.
            _manager.ReleaseActivities();
            _dispatcher.Dispose();
        }

        /// <summary>
        /// Depth-first, each node before its children; only nodes of kind "command" are yielded,
        /// but the pane and groups are descended into.
        /// </summary>
        private static IEnumerable<ICommandEx> Commands(IEnumerable<CommandTreeNode> nodes)
        {
            foreach (CommandTreeNode node in nodes)
            {
                if (node.Kind == "command")
                {
                    yield return node.Command;
                }
                foreach (ICommandEx command in Commands(node.Children))
                {
                    yield return command;
                }
            }
        }
    }
}

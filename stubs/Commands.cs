// Stand-in for the host program (not the host itself): commands, command parameters, the command presentation context and background activities.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;

namespace NationalInstruments.Core
{
    /// <summary>A command the shell shows, as a button, menu item, check box or group.</summary>
    public interface ICommandEx
    {
        /// <summary>The id the shell knows the command by; ToString() returns it too.</summary>
        string UniqueId { get; }

        string LabelTitle { get; set; }

        /// <summary>How the command is shown, such as "checkBox"; null for the default.</summary>
        string UIType { get; }

        /// <summary>The value the command carries to its handlers, or null.</summary>
        object Parameter { get; }

        /// <summary>Returns the command carrying <paramref name="parameter"/>.</summary>
        ICommandEx SetParameter(object parameter);

        bool CanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site);

        void Execute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site);
    }

    /// <summary>What a command handler gets from the shell: the command's value and its shown state.</summary>
    public interface ICommandParameter
    {
        object Parameter { get; }

        /// <summary>A title that the handler gives the command while the shell asks about it.</summary>
        string LabelTitle { get; set; }
    }

    /// <summary>A command parameter with a check state.</summary>
    public interface ICheckableCommandParameter : ICommandParameter
    {
        bool IsChecked { get; set; }
    }

    /// <summary>Check-state helpers for any command parameter.</summary>
    public static class CheckableCommandParameter
    {
        /// <summary>Sets the check state when the parameter has one.</summary>
        public static void SetChecked(ICommandParameter parameter, bool isChecked)
        {
            var checkable = parameter as ICheckableCommandParameter;
            if (checkable != null)
            {
                checkable.IsChecked = isChecked;
            }
        }

        /// <summary>The check state, or <paramref name="defaultValue"/> when the parameter has none.</summary>
        public static bool IsCheckedOrDefault(ICommandParameter parameter, bool defaultValue)
        {
            var checkable = parameter as ICheckableCommandParameter;
            return checkable != null ? checkable.IsChecked : defaultValue;
        }
    }

    /// <summary>The command parameter the host makes when it asks about or runs a command.</summary>
    public class CommandParameter : ICheckableCommandParameter
    {
        public CommandParameter(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }

        /// <summary>Null until a handler sets it.</summary>
        public string LabelTitle { get; set; }

        /// <summary>Null until the host or a handler sets it.</summary>
        public bool? CheckedState { get; set; }

        public bool IsChecked
        {
            get { return CheckedState ?? false; }
            set { CheckedState = value; }
        }
    }

    /// <summary>A view model; its model is the element or object it shows.</summary>
    public interface IViewModel
    {
        object Model { get; }
    }

    /// <summary>Runs activities that are not to hold up the caller.</summary>
    public interface IScheduledActivityManager
    {
        /// <summary>Starts <paramref name="activity"/> later, in the background; the task ends with it.</summary>
        Task ScheduleBackgroundActivityAsync(string activityName, Func<Task> activity);
    }

    public static class ScheduledActivityManagerExtensions
    {
        public static Task RunBackgroundActivityAsync(this IScheduledActivityManager manager, string activityName, Func<Task> activity)
        {
            return manager.ScheduleBackgroundActivityAsync(activityName, activity);
        }
    }

    /// <summary>
    /// The host's activity manager. An activity never runs inside the call that schedules it: it
    /// is posted to the caller's synchronization context (such as a <see cref="HostDispatcher"/>),
    /// or run on the thread pool when there is none. The host can hold activities back and wait
    /// for them.
    /// </summary>
    public sealed class ScheduledActivityManager : IScheduledActivityManager
    {
        private readonly object _lock = new object();
        private readonly List<Task> _activities = new List<Task>();
        private TaskCompletionSource<bool> _gate = NewGate(true);

        /// <summary>Holds back activities that have not started yet, and those scheduled from now on.</summary>
        public void HoldActivities()
        {
            lock (_lock)
            {
                if (_gate.Task.IsCompleted)
                {
                    _gate = NewGate(false);
                }
            }
        }

        /// <summary>Lets the held activities start.</summary>
        public void ReleaseActivities()
        {
            TaskCompletionSource<bool> gate;
            lock (_lock)
            {
                gate = _gate;
            }
            gate.TrySetResult(true);
        }

        /// <summary>
        /// Waits until every activity scheduled so far has ended; false on timeout. Do not call it
        /// on the thread that the activities are posted to.
        /// </summary>
        public bool WaitForActivities(TimeSpan timeout)
        {
            Task[] activities;
            lock (_lock)
            {
                activities = _activities.ToArray();
            }
            return Task.WaitAll(activities, timeout);
        }

        public Task ScheduleBackgroundActivityAsync(string activityName, Func<Task> activity)
        {
            Task gate;
            lock (_lock)
            {
                gate = _gate.Task;
            }
            Task run = RunAsync(gate, activity, SynchronizationContext.Current);
            lock (_lock)
            {
                _activities.Add(run);
            }
            return run;
        }

        private static async Task RunAsync(Task gate, Func<Task> activity, SynchronizationContext context)
        {
            await gate.ConfigureAwait(false);
            if (context == null)
            {
                await Task.Run(activity).ConfigureAwait(false);
                return;
            }
            var started = new TaskCompletionSource<Task>();
            context.Post(
                _ =>
                {
                    try
                    {
                        started.SetResult(activity());
                    }
                    catch (Exception e)
                    {
                        started.SetException(e);
                    }
                },
                null);
            Task running = await started.Task.ConfigureAwait(false);
            await running.ConfigureAwait(false);
        }

        private static TaskCompletionSource<bool> NewGate(bool open)
        {
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (open)
            {
                gate.SetResult(true);
            }
            return gate;
        }
    }

    /// <summary>
    /// A single thread with its own synchronization context, as the editor's UI thread: what runs
    /// on it, and the continuations of what it awaits, run one at a time.
    /// </summary>
    public sealed class HostDispatcher : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();
        private readonly ConcurrentQueue<Exception> _errors = new ConcurrentQueue<Exception>();
        private readonly Thread _thread;

        public HostDispatcher()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Host dispatcher" };
            _thread.Start();
        }

        /// <summary>Exceptions that posted work threw.</summary>
        public IEnumerable<Exception> Errors => _errors.ToArray();

        public bool IsOnDispatcherThread => Thread.CurrentThread == _thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs <paramref name="action"/> on the dispatcher thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>Runs <paramref name="function"/> on the dispatcher thread and returns its result.</summary>
        public T Invoke<T>(Func<T> function)
        {
            if (IsOnDispatcherThread)
            {
                return function();
            }
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(
                    _ =>
                    {
                        try
                        {
                            result = function();
                        }
                        catch (Exception e)
                        {
                            error = ExceptionDispatchInfo.Capture(e);
                        }
                        finally
                        {
                            done.Set();
                        }
                    },
                    null);
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Key(item.Value);
                }
                catch (Exception e)
                {
                    _errors.Enqueue(e);
                }
            }
        }
    }
}

namespace NationalInstruments.Composition
{
    /// <summary>The host's composition of parts.</summary>
    public interface ICompositionHost
    {
        /// <summary>Makes a new <typeparamref name="T"/> whose imports are satisfied.</summary>
        T CreateInstance<T>();

        /// <summary>The one shared export of <typeparamref name="T"/>.</summary>
        T GetSharedExportedValue<T>();
    }

    /// <summary>
    /// An <see cref="ICompositionHost"/> over a MEF container. The host adds to the container what
    /// the parts import, e.g. ComposeExportedValue&lt;IScheduledActivityManager&gt;(...).
    /// </summary>
    public sealed class CompositionHost : ICompositionHost
    {
        public CompositionHost(CompositionContainer container)
        {
            Container = container;
        }

        public CompositionContainer Container { get; }

        public T CreateInstance<T>()
        {
            T instance = Activator.CreateInstance<T>();
            Container.SatisfyImportsOnce(instance);
            return instance;
        }

        public T GetSharedExportedValue<T>() => Container.GetExportedValue<T>();
    }
}

namespace NationalInstruments.Design
{
    using NationalInstruments.Core;

    /// <summary>A view model of an element.</summary>
    public interface IElementViewModel : IViewModel
    {
        Element Element { get; }
    }
}

namespace NationalInstruments.Shell
{
    using NationalInstruments.Core;

    /// <summary>Where a document is edited; handed to command handlers.</summary>
    public class DocumentEditSite
    {
    }

    /// <summary>The host's open documents.</summary>
    public interface IDocumentManager
    {
    }

    /// <summary>A command whose handlers act on the current selection.</summary>
    public class ShellSelectionRelayCommand : ICommandEx
    {
        private readonly Action<ICommandParameter, IEnumerable<IViewModel>, ICompositionHost, DocumentEditSite> _execute;
        private readonly Func<ICommandParameter, IEnumerable<IViewModel>, ICompositionHost, DocumentEditSite, bool> _canExecute;

        /// <summary>A command with no <paramref name="canExecute"/> can always execute; one with no <paramref name="execute"/> does nothing.</summary>
        public ShellSelectionRelayCommand(
            Action<ICommandParameter, IEnumerable<IViewModel>, ICompositionHost, DocumentEditSite> execute,
            Func<ICommandParameter, IEnumerable<IViewModel>, ICompositionHost, DocumentEditSite, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public string UniqueId { get; set; }

        public string LabelTitle { get; set; }

        public double Weight { get; set; }

        public string UIType { get; set; }

        public object Parameter => null;

        public ICommandEx SetParameter(object parameter)
        {
            return new ShellCommandInstance(this) { Parameter = parameter };
        }

        public bool CanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            return _canExecute == null || _canExecute(parameter, selection, host, site);
        }

        public void Execute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            _execute?.Invoke(parameter, selection, host, site);
        }

        public override string ToString() => UniqueId;
    }

    /// <summary>One showing of a command: its own id, title, images, menu parent and parameter.</summary>
    public class ShellCommandInstance : ICommandEx
    {
        private string _uniqueId;
        private string _labelTitle;

        public ShellCommandInstance(ICommandEx command)
        {
            Command = command;
        }

        /// <summary>The command whose handlers run.</summary>
        public ICommandEx Command { get; }

        /// <summary>The command's id unless set.</summary>
        public string UniqueId
        {
            get { return _uniqueId ?? Command.UniqueId; }
            set { _uniqueId = value; }
        }

        /// <summary>The command's title unless set.</summary>
        public string LabelTitle
        {
            get { return _labelTitle ?? Command.LabelTitle; }
            set { _labelTitle = value; }
        }

        public string UIType => Command.UIType;

        public ICommandEx PopupMenuParent { get; set; }

        public PlatformImage SmallImageSource { get; set; }

        public PlatformImage LargeImageSource { get; set; }

        public object Parameter { get; set; }

        public ICommandEx SetParameter(object parameter)
        {
            Parameter = parameter;
            return this;
        }

        public bool CanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            return Command.CanExecute(parameter, selection, host, site);
        }

        public void Execute(ICommandParameter parameter, IEnumerable<IViewModel> selection, ICompositionHost host, DocumentEditSite site)
        {
            Command.Execute(parameter, selection, host, site);
        }

        public override string ToString() => UniqueId;
    }

    /// <summary>How a group's commands are laid out.</summary>
    public class CommandLayoutFactory
    {
        public CommandLayoutFactory(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>Lays a group out as a drop-down button.</summary>
    public sealed class DropDownButtonLayoutFactory : CommandLayoutFactory
    {
        private DropDownButtonLayoutFactory()
            : base("drop-down button")
        {
        }

        public static CommandLayoutFactory ForConfigurationPane { get; } = new DropDownButtonLayoutFactory();
    }

    /// <summary>Lays a group out as a menu item with a submenu.</summary>
    public sealed class MenuItemFactory : CommandLayoutFactory
    {
        private MenuItemFactory()
            : base("menu item")
        {
        }

        public static CommandLayoutFactory ForConfigurationPane { get; } = new MenuItemFactory();
    }

    /// <summary>What a part adds commands to: the configuration pane or a context menu, for a selection.</summary>
    public interface ICommandPresentationContext
    {
        IEnumerable<IViewModel> Selection { get; }

        /// <summary>Adds what follows, until disposed, to the configuration pane.</summary>
        IDisposable AddConfigurationPaneContent();

        /// <summary>Adds a group; what follows, until disposed, goes into it.</summary>
        IDisposable AddGroup(ICommandEx group);

        IDisposable AddGroup(ICommandEx group, CommandLayoutFactory layoutFactory);

        /// <summary>Adds a command; one with the id of a command already there replaces it.</summary>
        void Add(ICommandEx command);

        /// <summary>Removes the command or group with this id.</summary>
        void Remove(string uniqueId);
    }

    /// <summary>A part that adds commands for selected elements.</summary>
    public interface IPushCommandContent
    {
        void CreateCommandContentForElement(ICommandPresentationContext context);

        void CreateCommandContentForSelection(ICommandPresentationContext context);

        void CreateContextMenuContent(ICommandPresentationContext context, PlatformVisual sourceVisual);
    }

    /// <summary>Adds no commands unless a subclass does.</summary>
    public class PushCommandContent : IPushCommandContent
    {
        public virtual void CreateCommandContentForElement(ICommandPresentationContext context)
        {
        }

        public virtual void CreateCommandContentForSelection(ICommandPresentationContext context)
        {
        }

        public virtual void CreateContextMenuContent(ICommandPresentationContext context, PlatformVisual sourceVisual)
        {
        }
    }

    /// <summary>A place in a recorded command tree: the configuration pane, a group or a command.</summary>
    public sealed class CommandTreeNode
    {
        internal readonly List<CommandTreeNode> ChildList = new List<CommandTreeNode>();

        internal CommandTreeNode(string kind, string uniqueId, ICommandEx command, CommandLayoutFactory layout)
        {
            Kind = kind;
            UniqueId = uniqueId;
            Command = command;
            Layout = layout;
        }

        /// <summary>"pane", "group" or "command".</summary>
        public string Kind { get; internal set; }

        public string UniqueId { get; }

        /// <summary>Null for the pane.</summary>
        public ICommandEx Command { get; internal set; }

        /// <summary>Null for the default layout.</summary>
        public CommandLayoutFactory Layout { get; internal set; }

        public IReadOnlyList<CommandTreeNode> Children => ChildList;
    }

    /// <summary>The shown state of a command: title, enabled, check state.</summary>
    public sealed class CommandState
    {
        internal CommandState(string title, bool isEnabled, bool? isChecked)
        {
            Title = title;
            IsEnabled = isEnabled;
            IsChecked = isChecked;
        }

        public string Title { get; }

        public bool IsEnabled { get; }

        /// <summary>Null when no handler set it.</summary>
        public bool? IsChecked { get; }
    }

    /// <summary>
    /// An <see cref="ICommandPresentationContext"/> that records the tree of what is added, keeping
    /// one node per unique id as the shell does (adding again updates, Remove removes). Safe to fill
    /// from several threads; each thread has its own open groups.
    /// </summary>
    public sealed class RecordingCommandPresentationContext : ICommandPresentationContext
    {
        private readonly object _sync = new object();
        private readonly CommandTreeNode _root = new CommandTreeNode("root", null, null, null);
        private readonly ThreadLocal<Stack<CommandTreeNode>> _open = new ThreadLocal<Stack<CommandTreeNode>>(() => new Stack<CommandTreeNode>());
        private readonly IViewModel[] _selection;
        private int _openScopes;

        public RecordingCommandPresentationContext(IEnumerable<IViewModel> selection, ICompositionHost host = null, DocumentEditSite site = null)
        {
            _selection = selection.ToArray();
            Host = host;
            Site = site ?? new DocumentEditSite();
        }

        public IEnumerable<IViewModel> Selection => _selection;

        public ICompositionHost Host { get; }

        public DocumentEditSite Site { get; }

        /// <summary>The top-level nodes (the configuration pane, or what was added outside it).</summary>
        public IReadOnlyList<CommandTreeNode> Nodes
        {
            get { lock (_sync) { return _root.ChildList.ToArray(); } }
        }

        /// <summary>How many times something was added or removed.</summary>
        public int ChangeCount { get; private set; }

        public IDisposable AddConfigurationPaneContent()
        {
            return Open(AddNode("pane", "ConfigurationPane", null, null));
        }

        public IDisposable AddGroup(ICommandEx group)
        {
            return Open(AddNode("group", group.UniqueId, group, null));
        }

        public IDisposable AddGroup(ICommandEx group, CommandLayoutFactory layoutFactory)
        {
            return Open(AddNode("group", group.UniqueId, group, layoutFactory));
        }

        public void Add(ICommandEx command)
        {
            AddNode("command", command.UniqueId, command, null);
        }

        public void Remove(string uniqueId)
        {
            lock (_sync)
            {
                RemoveFrom(_root, uniqueId);
                Changed();
            }
        }

        /// <summary>The node with this id, or null.</summary>
        public CommandTreeNode Find(string uniqueId)
        {
            lock (_sync)
            {
                return FindIn(_root, uniqueId);
            }
        }

        /// <summary>
        /// Waits until <paramref name="condition"/> holds with no group left open (so no content is
        /// half added), checking after each change; false on timeout.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (_sync)
            {
                while (_openScopes > 0 || !condition())
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(_sync, left);
                }
                return true;
            }
        }

        /// <summary>Asks a command's can-execute handler, as the shell does before showing it.</summary>
        public CommandState Evaluate(ICommandEx command)
        {
            var parameter = new CommandParameter(command.Parameter);
            bool enabled = command.CanExecute(parameter, _selection, Host, Site);
            return new CommandState(parameter.LabelTitle ?? command.LabelTitle, enabled, parameter.CheckedState);
        }

        /// <summary>
        /// Runs a command on the selection, as a click does (a check box gets its new state);
        /// false, and nothing runs, when the command is disabled.
        /// </summary>
        public bool Execute(ICommandEx command, bool? isChecked = null)
        {
            if (!Evaluate(command).IsEnabled)
            {
                return false;
            }
            var parameter = new CommandParameter(command.Parameter) { CheckedState = isChecked };
            command.Execute(parameter, _selection, Host, Site);
            return true;
        }

        /// <summary>Writes the tree, one line a node, with each command's state.</summary>
        public void WriteTree(TextWriter writer)
        {
            lock (_sync)
            {
                foreach (var node in _root.ChildList)
                {
                    Write(writer, node, 0);
                }
            }
        }

        private void Write(TextWriter writer, CommandTreeNode node, int depth)
        {
            string line = new string(' ', depth * 2);
            if (node.Command == null)
            {
                line += "[" + (node.Kind == "pane" ? "configuration pane" : node.Kind) + "]";
            }
            else
            {
                CommandState state = Evaluate(node.Command);
                line += node.Kind + " \"" + state.Title + "\"";
                if (node.Layout != null)
                {
                    line += " (" + node.Layout + ")";
                }
                if (node.Command.UIType != null)
                {
                    line += " " + node.Command.UIType;
                }
                if (node.Command.Parameter != null)
                {
                    line += " parameter=" + node.Command.Parameter;
                }
                if (state.IsChecked.HasValue)
                {
                    line += state.IsChecked.Value ? " checked" : " unchecked";
                }
                line += state.IsEnabled ? " enabled" : " disabled";
            }
            writer.WriteLine(line);
            foreach (var child in node.ChildList)
            {
                Write(writer, child, depth + 1);
            }
        }

        private CommandTreeNode AddNode(string kind, string uniqueId, ICommandEx command, CommandLayoutFactory layout)
        {
            lock (_sync)
            {
                Stack<CommandTreeNode> open = _open.Value;
                CommandTreeNode parent = open.Count > 0 ? open.Peek() : _root;
                CommandTreeNode node = uniqueId == null ? null : parent.ChildList.FirstOrDefault(n => n.UniqueId == uniqueId);
                if (node == null)
                {
                    node = new CommandTreeNode(kind, uniqueId, command, layout);
                    parent.ChildList.Add(node);
                }
                else
                {
                    node.Kind = kind;
                    node.Command = command;
                    node.Layout = layout;
                }
                Changed();
                return node;
            }
        }

        private IDisposable Open(CommandTreeNode node)
        {
            lock (_sync)
            {
                _open.Value.Push(node);
                _openScopes++;
            }
            return new Scope(this, node);
        }

        private void Close(CommandTreeNode node)
        {
            lock (_sync)
            {
                Stack<CommandTreeNode> open = _open.Value;
                if (open.Count > 0 && open.Peek() == node)
                {
                    open.Pop();
                    _openScopes--;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        private void Changed()
        {
            ChangeCount++;
            Monitor.PulseAll(_sync);
        }

        private static bool RemoveFrom(CommandTreeNode parent, string uniqueId)
        {
            if (parent.ChildList.RemoveAll(n => n.UniqueId == uniqueId) > 0)
            {
                return true;
            }
            return parent.ChildList.Any(child => RemoveFrom(child, uniqueId));
        }

        private static CommandTreeNode FindIn(CommandTreeNode parent, string uniqueId)
        {
            foreach (var child in parent.ChildList)
            {
                CommandTreeNode found = child.UniqueId == uniqueId ? child : FindIn(child, uniqueId);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private sealed class Scope : IDisposable
        {
            private readonly RecordingCommandPresentationContext _owner;
            private readonly CommandTreeNode _node;

            public Scope(RecordingCommandPresentationContext owner, CommandTreeNode node)
            {
                _owner = owner;
                _node = node;
            }

            public void Dispose() => _owner.Close(_node);
        }
    }
}

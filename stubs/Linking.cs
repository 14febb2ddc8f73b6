// Stand-in for the host program (not the host itself): dependencies between elements and definitions, and transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.Linking
{
    /// <summary>A dependency of an element on a definition, resolved to the definition's envoy.</summary>
    public abstract class Dependency
    {
        protected Dependency(Element owner, QualifiedName targetName)
        {
            Owner = owner;
            TargetName = targetName;
        }

        public Element Owner { get; }

        public QualifiedName TargetName { get; }

        /// <summary>The envoy of the definition, once resolved.</summary>
        public Envoy Envoy { get; private set; }

        /// <summary>Resolves the dependency to an envoy, as the host does when the definition is found.</summary>
        public void Resolve(Envoy envoy)
        {
            Envoy = envoy;
            envoy.AddDependent(this);
        }
    }

    /// <summary>The dependencies of an element.</summary>
    public sealed class DependencyCollection : IEnumerable<Dependency>
    {
        private readonly List<Dependency> _dependencies;

        private DependencyCollection(IEnumerable<Dependency> dependencies)
        {
            _dependencies = dependencies.ToList();
        }

        public static DependencyCollection CreateReadOnly(params Dependency[] dependencies) => new DependencyCollection(dependencies);

        public T FirstOrDefaultOfType<T>(Element owner) where T : Dependency
        {
            return _dependencies.OfType<T>().FirstOrDefault(d => d.Owner == owner);
        }

        public IEnumerator<Dependency> GetEnumerator() => _dependencies.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An element whose dependencies the host resolves.</summary>
    public interface IQualifiedSource
    {
        DependencyCollection Dependencies { get; }
    }

    /// <summary>An element told when what its dependencies export changes.</summary>
    public interface IDependencyTargetExportChanged
    {
        Task OnExportsChangedAsync(Envoy envoy, ExportsChangedData data);
    }

    /// <summary>What changed in a dependency's exports.</summary>
    public sealed class ExportsChangedData
    {
        private readonly string[] _changedProperties;

        private ExportsChangedData(bool isForPropertyChange, bool isForUnresolve, string[] changedProperties)
        {
            IsForPropertyChange = isForPropertyChange;
            IsForUnresolve = isForUnresolve;
            _changedProperties = changedProperties;
        }

        /// <summary>A change of the named properties of the definition.</summary>
        public static ExportsChangedData ForPropertyChange(params string[] propertyNames) => new ExportsChangedData(true, false, propertyNames);

        public bool IsForPropertyChange { get; }

        public bool IsForUnresolve { get; }

        public bool HasChangedProperty(string propertyName) => _changedProperties.Contains(propertyName);
    }

    public static class DeferredExportsChangedHandler
    {
        /// <summary>
        /// While the owner's transaction manager has a transaction open, defers the change until
        /// that transaction ends, and says so.
        /// </summary>
        public static bool DeferHandling(Element owner, Envoy envoy, ExportsChangedData data)
        {
            var transactionManager = owner.TransactionManager;
            if (transactionManager == null || !transactionManager.InTransaction)
            {
                return false;
            }
            var target = owner as IDependencyTargetExportChanged;
            transactionManager.AfterTransaction(() => target?.OnExportsChangedAsync(envoy, data));
            return true;
        }
    }

    public static class DependencyTargetExportChangedHelpers
    {
        /// <summary>Runs an update of the owner from its dependency inside one transaction.</summary>
        public static void TransactUpdateFromDependency(Element owner, Envoy envoy, ExportsChangedData data, string transactionName, Action update)
        {
            using (var transaction = owner.TransactionManager.BeginTransaction(transactionName))
            {
                update();
                transaction.Commit();
            }
        }
    }
}

namespace NationalInstruments.SourceModel
{
    /// <summary>A dependency on a type definition, such as a UDR.</summary>
    public class TypeDefinitionDependency : Linking.Dependency
    {
        public TypeDefinitionDependency(Element owner, QualifiedName targetName)
            : base(owner, targetName)
        {
        }
    }

    public enum TransactionItemCallbackReason
    {
        Undo,
        Redo
    }

    [Flags]
    public enum TransactionHints
    {
        None = 0,
        Semantic = 1
    }

    /// <summary>Puts changes into the open transaction so that they can be undone and redone.</summary>
    public static class TransactionRecruiter
    {
        public static void EnlistPropertyItem<T>(object owner, string propertyName, T oldValue, T newValue, Action<T, TransactionItemCallbackReason> apply, TransactionHints hints)
        {
            var transaction = (owner as Element)?.TransactionManager?.OpenTransaction;
            if (transaction == null)
            {
                // Outside a transaction, as while a file loads, the change is not undoable.
                return;
            }
            transaction.AddItem(
                () => apply(oldValue, TransactionItemCallbackReason.Undo),
                () => apply(newValue, TransactionItemCallbackReason.Redo));
        }
    }

    /// <summary>A set of changes that is committed, undone and redone as one.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<Action> _redo = new List<Action>();
        private readonly List<Action> _sideEffects = new List<Action>();

        internal Transaction(TransactionManager manager, string name)
        {
            _manager = manager;
            Name = name;
        }

        public string Name { get; }

        public bool IsCommitted { get; private set; }

        internal void AddItem(Action undo, Action redo)
        {
            _undo.Add(undo);
            _redo.Add(redo);
        }

        internal void AddSideEffect(Action sideEffect) => _sideEffects.Add(sideEffect);

        public void Commit()
        {
            IsCommitted = true;
        }

        /// <summary>Ends the transaction; one that was not committed is rolled back.</summary>
        public void Dispose()
        {
            if (!IsCommitted)
            {
                // A rollback only takes back the changes; post-transaction side effects do not run.
                RollBack();
            }
            _manager.EndTransaction(this);
        }

        internal void Undo()
        {
            RollBack();
            RunSideEffects();
        }

        private void RollBack()
        {
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i]();
            }
        }

        internal void Redo()
        {
            _redo.ForEach(r => r());
            RunSideEffects();
        }

        internal void RunSideEffects() => _sideEffects.ToList().ForEach(s => s());
    }

    /// <summary>Opens transactions on a model tree and keeps them for undo and redo.</summary>
    public class TransactionManager
    {
        private readonly Stack<Transaction> _open = new Stack<Transaction>();
        private readonly List<Transaction> _undoStack = new List<Transaction>();
        private readonly List<Transaction> _redoStack = new List<Transaction>();
        private readonly List<Action> _afterTransaction = new List<Action>();

        public bool InTransaction => _open.Count > 0;

        public Transaction OpenTransaction => _open.Count > 0 ? _open.Peek() : null;

        public IReadOnlyList<Transaction> UndoStack => _undoStack;

        public Transaction BeginTransaction(string name)
        {
            var transaction = new Transaction(this, name);
            _open.Push(transaction);
            return transaction;
        }

        /// <summary>Runs a side effect after the open transaction, and again whenever it is undone or redone.</summary>
        public void AttachAnonymousPostTransactionSideEffect(Element owner, Action sideEffect)
        {
            var transaction = OpenTransaction;
            if (transaction == null)
            {
                throw new InvalidOperationException("A side effect needs an open transaction.");
            }
            transaction.AddSideEffect(sideEffect);
        }

        internal void AfterTransaction(Action action) => _afterTransaction.Add(action);

        internal void EndTransaction(Transaction transaction)
        {
            _open.Pop();
            if (transaction.IsCommitted)
            {
                _undoStack.Add(transaction);
                _redoStack.Clear();
                transaction.RunSideEffects();
            }
            if (_open.Count == 0)
            {
                var deferred = _afterTransaction.ToList();
                _afterTransaction.Clear();
                deferred.ForEach(a => a());
            }
        }

        public void Undo()
        {
            var transaction = _undoStack.Last();
            _undoStack.RemoveAt(_undoStack.Count - 1);
            transaction.Undo();
            _redoStack.Add(transaction);
        }

        public void Redo()
        {
            var transaction = _redoStack.Last();
            _redoStack.RemoveAt(_redoStack.Count - 1);
            transaction.Redo();
            _undoStack.Add(transaction);
        }
    }
}

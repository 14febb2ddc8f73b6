// Stand-in for the host program (not the host itself): services attached to envoys, target scopes and the loading of a target's names.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.SourceModel.Envoys
{
    /// <summary>A service attached to an envoy by an <see cref="EnvoyServiceFactory"/>.</summary>
    public class EnvoyService
    {
        /// <summary>The envoy the service is attached to.</summary>
        public Envoy AssociatedEnvoy { get; private set; }

        public ICompositionHost Host { get; private set; }

        /// <summary>Called when the model of the associated envoy has loaded.</summary>
        protected virtual void OnModelLoaded(Envoy associatedEnvoy)
        {
        }

        internal void Attach(Envoy envoy, ICompositionHost host)
        {
            AssociatedEnvoy = envoy;
            Host = host;
        }

        internal void NotifyModelLoaded()
        {
            OnModelLoaded(AssociatedEnvoy);
        }
    }

    /// <summary>Makes a service for each envoy that it binds to.</summary>
    public abstract class EnvoyServiceFactory
    {
        /// <summary>Set by the host, or by <see cref="Envoy.BindServices"/> when not set.</summary>
        public ICompositionHost Host { get; set; }

        protected abstract EnvoyService CreateService();

        /// <summary>Whether the factory binds to the envoy; every envoy unless overridden.</summary>
        protected virtual bool VerifyBinding(Envoy envoy)
        {
            return true;
        }

        /// <summary>The service made for the envoy, or null when the factory does not bind to it.</summary>
        internal EnvoyService Bind(Envoy envoy)
        {
            return VerifyBinding(envoy) ? CreateService() : null;
        }
    }

    /// <summary>Exports an envoy service factory; the service type is MEF metadata ("ServiceType").</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportEnvoyServiceFactoryAttribute : ExportAttribute
    {
        public ExportEnvoyServiceFactoryAttribute(Type serviceType)
            : base(typeof(EnvoyServiceFactory))
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    /// <summary>Options of a look-up in a target's indexes.</summary>
    public class EnvoyIndexesUserSettingOptions
    {
        public bool IncludeByReferenceItems { get; set; }

        /// <summary>The target whose names are looked up.</summary>
        public TargetScopeService OwningScope { get; set; }
    }

    /// <summary>Tells which types are loaded on a target.</summary>
    public interface ITypeNotification
    {
        /// <summary>The envoys of the types loaded on the target.</summary>
        IEnumerable<Envoy> TypesOnTarget { get; }
    }

    /// <summary>Loads the names of a target.</summary>
    public sealed class EnvoyManager
    {
        private readonly TargetScopeService _scope;

        internal EnvoyManager(TargetScopeService scope)
        {
            _scope = scope;
        }

        /// <summary>
        /// Loads every type of the target, so that the unloaded ones join TypesOnTarget, and returns
        /// all their qualified names. Finishes asynchronously.
        /// </summary>
        public async Task<IReadOnlyList<QualifiedName>> GetAllAbsoluteQualifiedNamesAsync(string kind, string key, EnvoyIndexesUserSettingOptions options)
        {
            await Task.Yield();
            TargetScopeService scope = options?.OwningScope ?? _scope;
            IReadOnlyList<QualifiedName> names = scope.LoadAllTypes();
            return names;
        }
    }

    public partial class Envoy
    {
        private readonly List<object> _services = new List<object>();

        /// <summary>The services and other objects attached to the envoy.</summary>
        public IReadOnlyList<object> Services
        {
            get { lock (_services) { return _services.ToArray(); } }
        }

        /// <summary>The scope service when this envoy is a true target-scoping envoy (a target), else null.</summary>
        public TargetScopeService TargetScope { get; internal set; }

        /// <summary>The manager of the names of this envoy's target; null outside a target.</summary>
        public EnvoyManager EnvoyManager { get; internal set; }

        public bool IsModelLoaded { get; private set; }

        /// <summary>Attaches an object that QueryService finds.</summary>
        public void AttachService(object service)
        {
            lock (_services)
            {
                _services.Add(service);
            }
        }

        /// <summary>
        /// Binds the factories: each one whose VerifyBinding takes this envoy makes a service, which
        /// gets this envoy and the host and is attached. Returns the services made.
        /// </summary>
        public IReadOnlyList<EnvoyService> BindServices(IEnumerable<EnvoyServiceFactory> factories, ICompositionHost host)
        {
            var made = new List<EnvoyService>();
            foreach (var factory in factories)
            {
                if (factory.Host == null)
                {
                    factory.Host = host;
                }
                EnvoyService service = factory.Bind(this);
                if (service == null)
                {
                    continue;
                }
                service.Attach(this, factory.Host);
                AttachService(service);
                made.Add(service);
            }
            return made;
        }

        /// <summary>Marks the model loaded and tells each attached service (OnModelLoaded).</summary>
        public void LoadModel()
        {
            IsModelLoaded = true;
            foreach (var service in Services.OfType<EnvoyService>())
            {
                service.NotifyModelLoaded();
            }
        }

        /// <summary>The data type of the definition (the cached signature type).</summary>
        public NIType CreateType() => GetTypeFromSignatureCache();
    }

    public static class EnvoyServiceQueries
    {
        /// <summary>The services and objects of type <typeparamref name="T"/> attached to the envoy; none for other elements.</summary>
        public static IEnumerable<T> QueryService<T>(this Element element) where T : class
        {
            var envoy = element as Envoy;
            return envoy == null ? Enumerable.Empty<T>() : envoy.Services.OfType<T>();
        }
    }
}

namespace NationalInstruments.SourceModel
{
    using NationalInstruments.SourceModel.Envoys;

    /// <summary>
    /// The scope of a target: made for the target's envoy (which becomes true target scoping), it
    /// holds the envoys of the UDR types on the target, loaded or not yet loaded. It is attached to
    /// the envoy, so QueryService&lt;ITypeNotification&gt;() finds it.
    /// </summary>
    public sealed class TargetScopeService : ITargetScope, ITypeNotification
    {
        private readonly object _lock = new object();
        private readonly List<Envoy> _loaded = new List<Envoy>();
        private readonly List<Envoy> _unloaded = new List<Envoy>();

        public TargetScopeService(Envoy envoy)
        {
            Envoy = envoy;
            EnvoyManager = new EnvoyManager(this);
            envoy.TargetScope = this;
            envoy.EnvoyManager = EnvoyManager;
            envoy.AttachService(this);
        }

        /// <summary>The target's envoy.</summary>
        public Envoy Envoy { get; }

        public EnvoyManager EnvoyManager { get; }

        public IEnumerable<Envoy> TypesOnTarget
        {
            get { lock (_lock) { return _loaded.ToArray(); } }
        }

        /// <summary>Types on the target that are not loaded yet.</summary>
        public IReadOnlyList<Envoy> UnloadedTypes
        {
            get { lock (_lock) { return _unloaded.ToArray(); } }
        }

        /// <summary>Adds a loaded type; returns its envoy.</summary>
        public Envoy AddType(NIType type)
        {
            Envoy envoy = MakeTypeEnvoy(type);
            lock (_lock)
            {
                _loaded.Add(envoy);
            }
            return envoy;
        }

        /// <summary>Adds a type that joins TypesOnTarget only when it is loaded (GetAllAbsoluteQualifiedNamesAsync or GetUdrClass).</summary>
        public Envoy AddUnloadedType(NIType type)
        {
            Envoy envoy = MakeTypeEnvoy(type);
            lock (_lock)
            {
                _unloaded.Add(envoy);
            }
            return envoy;
        }

        /// <summary>The envoy of the type of that name, loading it if needed; null when the target has none.</summary>
        public Envoy GetUdrClass(QualifiedName name)
        {
            lock (_lock)
            {
                Envoy envoy = _loaded.FirstOrDefault(e => e.Name.Equals(name));
                if (envoy != null)
                {
                    return envoy;
                }
                envoy = _unloaded.FirstOrDefault(e => e.Name.Equals(name));
                if (envoy != null)
                {
                    _unloaded.Remove(envoy);
                    _loaded.Add(envoy);
                }
                return envoy;
            }
        }

        /// <summary>Loads every unloaded type; returns the names of all types.</summary>
        internal IReadOnlyList<QualifiedName> LoadAllTypes()
        {
            lock (_lock)
            {
                _loaded.AddRange(_unloaded);
                _unloaded.Clear();
                return _loaded.Select(e => e.Name).ToArray();
            }
        }

        private Envoy MakeTypeEnvoy(NIType type)
        {
            QualifiedName name = type.GetTypeDefinitionQualifiedName() ?? new QualifiedName(new[] { type.ToString() });
            return new Envoy(name) { SignatureType = type, EnvoyManager = EnvoyManager };
        }
    }

    public static class TargetScopeServiceHelpers
    {
        /// <summary>The scope of the nearest target envoy among the element and its parents, or null.</summary>
        public static TargetScopeService GetOwningTrueTargetScope(Element element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                var envoy = e as Envoy;
                if (envoy?.TargetScope != null)
                {
                    return envoy.TargetScope;
                }
            }
            return null;
        }

        /// <summary>Whether the element is a target's envoy.</summary>
        public static bool IsTrueTargetScopingEnvoy(Element element)
        {
            return (element as Envoy)?.TargetScope != null;
        }
    }

    public static class TargetScopeServiceExtensions
    {
        /// <summary>The scope of the target the element belongs to (itself, for a target envoy), or null.</summary>
        public static TargetScopeService GetTargetScopeService(this Element element)
        {
            return TargetScopeServiceHelpers.GetOwningTrueTargetScope(element);
        }
    }
}

namespace NationalInstruments.SharedControls.ViewModel
{
    /// <summary>Which index of names a look-up reads: its kind and key.</summary>
    public sealed class NameIndexKindAndKey
    {
        public NameIndexKindAndKey(string kind, string key)
        {
            Kind = kind;
            Key = key;
        }

        public string Kind { get; }

        public string Key { get; }
    }

    public static class TypePickerQualifiedNameHelper
    {
        /// <summary>The index of the type picker: every type definition.</summary>
        public static NameIndexKindAndKey DefaultKindAndKey { get; } = new NameIndexKindAndKey("TypeDefinition", "All");
    }
}

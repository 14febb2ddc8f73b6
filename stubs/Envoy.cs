// Stand-in for the host program (not the host itself): envoys, the host's handles on definitions such as UDRs.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Linking;

namespace NationalInstruments.SourceModel.Envoys
{
    /// <summary>The host's handle on a definition, with a cache of its signature type.</summary>
    public partial class Envoy : Element
    {
        private readonly List<Dependency> _dependents = new List<Dependency>();

        public Envoy(QualifiedName name)
        {
            Name = name;
        }

        public QualifiedName Name { get; }

        /// <summary>The signature type of the definition as last cached; Unset until known.</summary>
        public NIType SignatureType { get; set; }

        public NIType GetTypeFromSignatureCache() => SignatureType;

        internal void AddDependent(Dependency dependency) => _dependents.Add(dependency);

        /// <summary>Tells every element that depends on this envoy that its exports changed.</summary>
        public async Task NotifyExportsChangedAsync(ExportsChangedData data)
        {
            foreach (var target in _dependents.Select(d => d.Owner).OfType<IDependencyTargetExportChanged>().ToList())
            {
                await target.OnExportsChangedAsync(this, data);
            }
        }
    }
}

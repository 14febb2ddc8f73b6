/*
 * Exposes this assembly's string resources to the host through MEF: the exported
 * IAssemblyResources implementation returns one shared ResourceManager bound to the assembly's
 * embedded resource set.
 */
using System.ComponentModel.Composition;
using System.Resources;
using NationalInstruments.Core;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    /// <summary>
    /// Provides the string resources of this assembly.
    /// </summary>
    [Export(typeof(IAssemblyResources))]
    [ExportMetadata("ProvidedResourcesPrefix", "")]
    [ExportMetadata("AssemblyName", "NationalInstruments.Ivi.LabVIEW.Extensions.plugin")]
    public class IviNodeResources : IAssemblyResources
    {
        /// <summary>
        /// Created once as a static and shared by every instance; lookups resolve against the
        /// embedded resource base name given here, so it must match the assembly's resource name.
        /// </summary>
        private static readonly ResourceManager ContextHelpResourceManager =
            new ResourceManager("NationalInstruments.Ivi.LabVIEW.Extensions.plugin.InternalStringResources",
                typeof (IviNodeResources).Assembly);

        /// <summary>
        /// See type's description.
        /// </summary>
        public ResourceManager GetResources()
        {
            // Returns the same manager on every call instead of creating a new one.
            return ContextHelpResourceManager;
        }
    }
}

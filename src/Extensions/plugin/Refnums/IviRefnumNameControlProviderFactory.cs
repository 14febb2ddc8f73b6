using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// Extends the Variable Containers Name Control Providers to add support for the IVI class scoped refnum
    /// type. Provides the IviNameControlProvider.
    /// </summary>
    [ExportEnvoyServiceFactory(typeof (INameControlProvider))]
    [BindsToKeyword("NativeTarget")]
    [BindsToKeyword("InProcessNativeDesktopTarget", "")]
    [ExcludedIfKeyword("Fpga")]
    [ExcludedIfKeyword("RealTime")]
    public class IviRefnumNameControlProviderFactory : EnvoyServiceFactory
    {
        /// <summary>
        /// Creates an IviNameControlProvider.
        /// </summary>
        /// <returns>An IviNameControlProvider</returns>
        protected override EnvoyService CreateService()
        {
            // The provider is made through the host so its own imports are satisfied; binding
            // keywords limit this to native desktop targets, not FPGA or real-time ones.
            return Host.CreateInstance<IviNameControlProvider>();
        }
    }
}

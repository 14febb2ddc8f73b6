namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Envoys;

    /// <summary>Instantiates IviTypeManagerService.</summary>
    [ExportEnvoyServiceFactory(typeof(IviTypeManagerService))]
    public class IviTypeManagerServiceFactory : EnvoyServiceFactory
    {
        #region Methods

        /// <summary>Determines whether the specified envoy is valid.</summary>
        /// <param name="envoy">Envoy instance to validate.</param>
        /// <returns><c>true</c> if the envoy is valid; otherwise, <c>false</c>.</returns>
        protected override bool VerifyBinding(Envoy envoy)
        {
            // The direct cast throws if the envoy is not an Element, so only element envoys can be
            // checked.
            return TargetScopeServiceHelpers.IsTrueTargetScopingEnvoy((Element)envoy);
        }

        /// <summary>Creates an EnvoyService instance.</summary>
        /// <returns>The EnvoyService that this factory manages.</returns>
        protected override EnvoyService CreateService()
        {
            // A new service instance is created on each call; this factory does not cache or share
            // it.
            return new IviTypeManagerService();
        }
        #endregion Methods
    }
}

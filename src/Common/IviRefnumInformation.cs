using NationalInstruments.Core;

namespace NationalInstruments.Ivi.LabVIEW.Common
{
    /// <summary>
    /// This class holds the information about the LabVIEW UDrs that implement the IVI refnums.
    /// </summary>
    public static class IviRefnumInformation
    {
        /// <summary>
        /// The namespace of the IVI UDRs 
        /// </summary>
        public const string UdrNamespace = "Ivi";

        /// <summary>
        /// The shorthand form of the IVI UDRs
        /// </summary>
        public const string IviRefnumType = "IVIRefnum";

        /// <summary>
        /// The shorthand form of the IVI Oscilloscope Class UDR that is implemented by IVI Oscilloscope drivers
        /// </summary>
        public const string IviScopeClassName = "IviScope";

        /// <summary>
        /// The shorthand form of the IVI Dmm Class UDR that is implemented by IVI Dmm drivers
        /// </summary>
        public const string IviDmmClassName = "IviDmm";

        /// <summary>
        /// The shorthand form of the IVI ACPwr Class UDR that is implemented by IVI ACPwr drivers
        /// </summary>
        public const string IviACPwrClassName = "IviACPwr";

        /// <summary>
        /// The shorthand form of the IVI Counter Class UDR that is implemented by IVI Counter drivers
        /// </summary>
        public const string IviCounterClassName = "IviCounter";

        /// <summary>
        /// The shorthand form of the IVI DCPwr Class UDR that is implemented by IVI DCPwr drivers
        /// </summary>
        public const string IviDCPwrClassName = "IviDCPwr";

        /// <summary>
        /// The shorthand form of the IVI Digitizer Class UDR that is implemented by IVI Digitizer drivers
        /// </summary>
        public const string IviDigitizerClassName = "IviDigitizer";

        /// <summary>
        /// The shorthand form of the IVI Downconverter Class UDR that is implemented by IVI Downconverter drivers
        /// </summary>
        public const string IviDownconverterClassName = "IviDownconverter";

        /// <summary>
        /// The shorthand form of the IVI FGen Class UDR that is implemented by IVI FGen drivers
        /// </summary>
        public const string IviFgenClassName = "IviFgen";

        /// <summary>
        /// The shorthand form of the IVI Pwrmeter Class UDR that is implemented by IVI Pwrmeter drivers
        /// </summary>
        public const string IviPwrMeterClassName = "IviPwrMeter";

        /// <summary>
        /// The shorthand form of the IVI RFSigGen Class UDR that is implemented by IVI RFSigGen drivers
        /// </summary>
        public const string IviRFSigGenClassName = "IviRFSigGen";

        /// <summary>
        /// The shorthand form of the IVI SpecAn Class UDR that is implemented by IVI SpecAn drivers
        /// </summary>
        public const string IviSpecAnClassName = "IviSpecAn";

        /// <summary>
        /// The shorthand form of the IVI Swtch Class UDR that is implemented by IVI Swtch drivers
        /// </summary>
        public const string IviSwtchClassName = "IviSwtch";

        /// <summary>
        /// The shorthand form of the IVI Upconverter Class UDR that is implemented by IVI Upconverter drivers
        /// </summary>
        public const string IviUpconverterClassName = "IviUpconverter";

        /// <summary>
        /// The shorthand form of our default session UDR 
        /// </summary>
        public const string IviDefaultClassName = "IviDefault";

        /// <summary>
        /// The qualified name of our default session UDR 
        /// </summary>
        public readonly static QualifiedName IviDefaultQualifiedName = new QualifiedName(new string[4] { "NI", "Ivi", "IviDefault.udr", "IviDefault" });
    }
}

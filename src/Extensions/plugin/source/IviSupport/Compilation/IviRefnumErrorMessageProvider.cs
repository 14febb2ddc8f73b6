using System;
using System.ComponentModel.Composition;
using NationalInstruments.Compiler;
using NationalInstruments.CommonModel;
using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.source.IviSupport.Compilation
{
    /// <summary>
    /// Provides a String resource dictionary that describes the error codes for the IVI LabVIEW Extensions plug-in.
    /// </summary>
    [Export(typeof(IStringResourceProvider))]
    [ExportMetadata("ResourceDictionary", IviDfirPluginErrorMessage.ResourceDictionaryName)]
    public sealed class IviRefnumErrorMessageProvider : IStringResourceProvider
    {
        /// <summary>
        /// Gets the Resources for the IVI refnum error message provider.
        /// </summary>
        public System.Resources.ResourceManager Descriptions
        {
            // Error descriptions come from the IviRefnumErrorsDescription resources. The export
            // metadata registers them under the dictionary name "IviRefnumPlugin".
            get { return IviRefnumErrorsDescription.ResourceManager; }
        }

        /// <summary>
        /// Gets the attribute titles for the IVI refnum error message provider. None are provided.
        /// </summary>
        public System.Resources.ResourceManager AttributeTitles
        {
            // Returns null because this provider supplies no attribute titles.
            get { return null; }
        }

        /// <summary>
        /// Gets the attribute translator for the IVI refnum error message provider. None is provided.
        /// </summary>
        public Func<string, object, string> AttributeValuesTranslator
        {
            // Returns null because this provider does no attribute value translation.
            get { return null; }
        }
    }
}

using NationalInstruments.CommonModel;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    /// <summary>
    /// Provides error message descriptors used by the Ivi Reference Plugin.
    /// </summary>
    internal static class IviDfirPluginErrorMessage
    {
        /// <summary>
        /// Every descriptor here looks its text up in this dictionary, so the name must match the
        /// resource file.
        /// </summary>
        public const string ResourceDictionaryName = "IviRefnumPlugin";
        /// <summary>
        /// Creates a new MessageDescriptor from the given message key, using the
        /// resource dictionary name defined in this class.
        /// </summary>
        /// <param name="messageKey">the key of the message in the resource dictionary</param>
        /// <returns>the created message descriptor</returns>
        private static MessageDescriptor CreateMessageDescriptor(string messageKey)
        {
            return new MessageDescriptor(ResourceDictionaryName, messageKey);
        }

        /// <summary>
        /// Each key must exist in the IviRefnumPlugin dictionary or the message text cannot be
        /// found.
        /// </summary>
        public static readonly MessageDescriptor IviDowncastTypeIncompatibleError = CreateMessageDescriptor("IviDowncastTypeIncompatibleError");
        public static readonly MessageDescriptor IviUpcastTypeIncompatibleError = CreateMessageDescriptor("IviUpcastTypeIncompatibleError");
    }
}

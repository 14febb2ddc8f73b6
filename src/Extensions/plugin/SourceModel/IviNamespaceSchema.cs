/*
 * Declares the XML namespace schema that the Ivi nodes' parser factories and XmlElementName values
 * point to. MEF creates it as one shared instance, and it reports its namespace name and feature
 * set name. Its version information comes from a single constant, so the current version and the
 * oldest compatible version are identical.
 */
using System;
using System.ComponentModel.Composition;
using NationalInstruments.SourceModel.Persistence;
using System.Reflection;
using NationalInstruments.DynamicProperties;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel
{
    [Foundation.Preserve(AllMembers = true)]
    [ParsableNamespaceSchema(ParsableNamespaceName, CurrentVersion)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class IviNamespaceSchema : NamespaceSchema
    {
        public const string ParsableNamespaceName = "http://www.ni.com/Ivi.LabVIEW.Extensions";
        public const string ParsableFeatureSetName = "Ivi Plugin Node";
        private const string CurrentVersion = "1.0.0f0";
        public IviNamespaceSchema()
            : base(Assembly.GetExecutingAssembly())
        {
            // Both versions are parsed from the same constant, so raising CurrentVersion also
            // raises the oldest compatible version.
            Version = VersionExtensions.Parse(CurrentVersion);
            OldestCompatibleVersion = VersionExtensions.Parse(CurrentVersion);
        }
        public override string FeatureSetName
        {
            get { return ParsableFeatureSetName; }
        }

        public override string NamespaceName
        {
            get
            {
                return ParsableNamespaceName;
            }
        }
    }
}

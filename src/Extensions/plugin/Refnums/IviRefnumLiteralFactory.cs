using NationalInstruments.Core;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;
using System.ComponentModel.Composition;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// Factory for creating a BD literal from an UDR type for a class driver session or specific driver session.
    /// </summary>
    [ExportLiteralFactory(0.1)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class IviRefnumLiteralFactory : RefnumLiteralFactory
    {
        /// <summary>Initializes a new ivi refnum literal factory.</summary>
        public IviRefnumLiteralFactory()
        {
            // Only IVI refnum types produce this literal; the predicate shares the control
            // factory's check.
            AddPredicate(context => UdrClassValidation.IsIviRefnumType(context.Type), CreateIviLiteral);
        }

        /// <summary>Creates a new literal from the provided context.</summary>
        /// <param name="context">Information about the type of literal being requested.</param>
        /// <returns>The new literal.</returns>
        private static Literal CreateIviLiteral(ICreateLiteralContext context)
        {
            IONameConstant ionameConstant = CreateIONameConstant(context);
            // Unlike the panel control, the diagram constant shows its type.
            ionameConstant.ShowType = true;
            ionameConstant.Width = 120;
            ionameConstant.Height = 30;
            return ionameConstant;
        }
    }
    /// <summary>
    /// Loader for adding functions to the BD palette
    /// </summary>
    [ExportPaletteLoader("Diagram")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [PartMetadata("RootContainer", "")]
    [BindsToKeyword("NativeTarget")]
    [ExcludedIfKeyword("Fpga")]
    [ExcludedIfKeyword("RealTime")]
    public class IviRefnumsBDPaletteLoader : ResourcePaletteLoader
    {
        /// <summary>Represents the resource path for the palette file.</summary>
        protected override string ResourcePath
        {
            // This is a manifest resource name, so it has to match the embedded file's namespace
            // path exactly or the palette will not load.
            get { return @"NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums.Resources.IviBDPalette.xml"; }
        }
    }

    /// <summary>
    /// Loader for adding functions to the FP palette
    /// </summary>
    [ExportPaletteLoader("Panel")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [PartMetadata("RootContainer", "")]
    [BindsToKeyword("NativeTarget")]
    [ExcludedIfKeyword("Fpga")]
    [ExcludedIfKeyword("RealTime")]
    public class IviRefnumsFPPaletteLoader : ResourcePaletteLoader
    {
        /// <summary>Represents the resource path for the palette file.</summary>
        protected override string ResourcePath
        {
            // This must match the embedded resource's manifest name, as for the diagram palette.
            get { return @"NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums.Resources.IviFPPalette.xml"; }
        }
    }
}

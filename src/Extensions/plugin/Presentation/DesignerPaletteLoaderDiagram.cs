/*
 * Supplies the LabVIEW diagram palette from an XML file embedded in this assembly. The export
 * attributes bind it to native targets and exclude it whenever the Fpga or RealTime keyword
 * applies.
 */
namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Presentation
{
    using NationalInstruments.Core;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Persistence;
    using System.ComponentModel.Composition;

    /// <summary>
    /// The virtual palette loader
    /// </summary>
    [ExportPaletteLoader("Diagram")]
    [PartMetadata("ExportIdentifier", "ProductLevel:Base")]
    [PartMetadata("RootContainer", "")]
    [BindsToKeyword("NativeTarget")]
    [ExcludedIfKeyword("Fpga")]
    [ExcludedIfKeyword("RealTime")]
    public class DesignerPaletteLoaderDiagram : ResourcePaletteLoader
    {
        /// <summary>
        /// Gets the resource path of the embedded resource.
        /// </summary>
        protected override string ResourcePath
        {
            // This is the embedded file's full manifest name: the assembly's default namespace
            // followed by its folder path, joined with dots.
            get { return "NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Presentation.Resources.DiagramPalette.xml"; }
        }
    }
}

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.ViewModel
{
    using NationalInstruments.Core;
    using NationalInstruments.Design;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Persistence;

    /// <summary>
    /// This view model class handles the Presentation/Icon for the IVI Delete Session node.  It represents
    /// how the node is displayed on a LabVIEW Diagram.
    /// </summary>
    public class IviDeleteSessionNodeViewModel : NodeViewModel 
    {
        /// <summary>
        /// Constructor for the IVI Delete Session node view model
        /// </summary>
        /// <param name="model"> The IVI Delete Session node</param>
        public IviDeleteSessionNodeViewModel(Node model) : base(model)
        {
        }

        /// <summary>Gets a resource URI providing the foreground of the view model.</summary>
        protected override ResourceUri ForegroundUri
        {
            // This path must match an icon resource in this assembly; the spelling differs from
            // the class name in letter case.
            get { return new ResourceUri(this, "Presentation/Resources/Icon/IVIDeleteSession");}
        }
    }
}

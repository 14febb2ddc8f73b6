namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.ViewModel
{
    using NationalInstruments.Core;
    using NationalInstruments.Design;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Persistence;

    /// <summary>
    /// This view model class handles the Presentation/Icon for the IVI New Session node.  It represents
    /// how the node is displayed on a LabVIEW Diagram.
    /// </summary>
    public class IviNewSessionNodeViewModel : NodeViewModel 
    {
        /// <summary>
        /// Constructor for the IVI New Session node view model
        /// </summary>
        /// <param name="model"> The IVI New Session node</param>
        public IviNewSessionNodeViewModel(Node model) : base(model)
        {
        }

        /// <summary>Gets a resource URI providing the foreground of the view model.</summary>
        protected override ResourceUri ForegroundUri
        {
            // This path is resolved relative to this view model's assembly, so the icon resource
            // has to ship in that assembly.
            get { return new ResourceUri(this, "Presentation/Resources/Icon/IVINewSession");}
        }
    }
}

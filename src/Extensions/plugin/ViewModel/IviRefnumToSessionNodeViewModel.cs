namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.ViewModel
{
    using NationalInstruments.Core;
    using NationalInstruments.Design;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Persistence;

    /// <summary>
    /// This view model class handles the Presentation/Icon for the IVI Refnum To Session node.  It represents
    /// how the node is displayed on a LabVIEW Diagram.
    /// </summary>
    public class IviRefnumToSessionNodeViewModel : NodeViewModel 
    {
        /// <summary>
        /// Constructor for the IVI Refnum To Session node view model
        /// </summary>
        /// <param name="model"> The IVI Refnum To Session node</param>
        public IviRefnumToSessionNodeViewModel(Node model) : base(model)
        {
        }

        /// <summary>Gets a resource URI providing the foreground of the view model.</summary>
        protected override ResourceUri ForegroundUri
        {
            // Unlike the other icons, this one uses the mixed-case "IviRefnumToSession", and the
            // resource name must match it.
            get { return new ResourceUri(this, "Presentation/Resources/Icon/IviRefnumToSession");}
        }
    }
}

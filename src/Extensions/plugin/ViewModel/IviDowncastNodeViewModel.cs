namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.ViewModel
{
    using NationalInstruments.Core;
    using NationalInstruments.Design;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Persistence;

    /// <summary>
    /// This view model class handles the Presentation/Icon for the IVI Downcast node.  It represents
    /// how the node is displayed on a LabVIEW Diagram.
    /// </summary>
    public class IviDowncastNodeViewModel : NodeViewModel 
    {
        /// <summary>
        /// Constructor for the IVI Downcast node view model
        /// </summary>
        /// <param name="model"> The IVI Downcast node</param>
        public IviDowncastNodeViewModel(Node model) : base(model)
        {
        }

        /// <summary>Gets a resource URI providing the foreground of the view model.</summary>
        protected override ResourceUri ForegroundUri
        {
            // The icon name is spelled "IVIDownCast" with a capital C, so it must match that
            // resource name and not the class name.
            get { return new ResourceUri(this, "Presentation/Resources/Icon/IVIDownCast");}
        }
    }
}

/*
 * Maps each of the five IVI node model types to the view model that draws its diagram icon. The
 * export attribute ties these registrations to VIDiagramControl and to node models in the plugin
 * SourceModel namespace.
 */
namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.ViewModel
{
    using NationalInstruments.Core;
    using NationalInstruments.Design;
    using NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel;
    using NationalInstruments.Shell;
    using NationalInstruments.SourceModel;
    using NationalInstruments.VI.Design;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Creates the bridge between the IVI node models and their view models
    /// </summary>
    [PartMetadata("RootContainer", "")]    
    [ExportProvideViewModels(typeof(VIDiagramControl), "NationalInstruments.Ivi.LabVIEW.Extensions.plugin.SourceModel")]
    public class IviViewModelProvider : ViewModelProvider
    {
        #region Supported Models

        /// <summary>
        /// Registers the view models for the various model elements.
        /// </summary>
        protected override void AddSupportedModels()
        {
            // Each registration pairs a model type with a lambda that takes the model element and
            // wraps it in its view model. This provider does not handle any node type that is not
            // listed here.
            base.AddSupportedModel<IviDeleteSessionNode>(e => new IviDeleteSessionNodeViewModel(e)); 
            base.AddSupportedModel<IviDowncastNode>(e => new IviDowncastNodeViewModel(e)); 
            base.AddSupportedModel<IviNewSessionNode>(e => new IviNewSessionNodeViewModel(e)); 
            base.AddSupportedModel<IviRefnumToSessionNode>(e => new IviRefnumToSessionNodeViewModel(e)); 
            base.AddSupportedModel<IviUpcastNode>(e => new IviUpcastNodeViewModel(e)); 
        }

        #endregion Supported Models
    }
}

using NationalInstruments.Controls.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.Ivi.LabVIEW.Common;
using System;
using System.ComponentModel.Composition;

namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// Factory for creating a FP control from an UDR type for a class driver session or specific driver session.
    /// </summary>
    [ExportControlFactory("Panel", 0.1)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class IviRefnumControlFactory : RefnumControlFactory
    {
        /// <summary>Initializes a new instance of the <see cref="IviRefnumControlFactory" /> class.</summary>
        public IviRefnumControlFactory()
        {
            // Controls are made only for types that UdrClassValidation accepts as IVI refnums;
            // other refnum types fall through to other factories.
            AddPredicateMapping(
                context => UdrClassValidation.IsIviRefnumType(context.Type), null, CreateControl, ConfigureControl
                );
        }

        private static UIModel CreateControl()
        {
            return IONameControlModel.Create(ElementCreateInfo.ForNew);
        }

        /// <summary>
        /// The cast assumes the model came from CreateControl, so it is always an
        /// IONameControlModel.
        /// </summary>
        private void ConfigureControl(ICreateControlContext context, UIModel controlModel)
        {
            IONameControlModel ionameRefnum = (IONameControlModel)controlModel;
            ConfigureGenericNameControl(context, controlModel);

            // This runs after the generic configuration so that the base name takes the UDR class
            // instead of the generic name.
            ionameRefnum.ToPanelControl().BaseName = ionameRefnum.UdrClass;
            
            ionameRefnum.ShowUserRefresh = true;
            ionameRefnum.ShowType = false;

            // Height and MinHeight are both 24, so the control cannot be resized shorter than its
            // initial height.
            ionameRefnum.Width = 150;
            ionameRefnum.Height = 24;
            ionameRefnum.MinHeight = 24;
        }
    }
}

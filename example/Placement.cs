/*
 * Creates what a user gets when placing a refnum of some type. CreateControl asks the control
 * factories targeted at "Panel", and CreateConstant asks the literal factories. Each orders its
 * factories by ascending Weight metadata and takes the first non-null result, or null if none
 * accepts the type. Describe then prints the placed element's display properties.
 */
using System.Linq;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.DataTypes;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;

namespace IviPluginExample
{
    /// <summary>Places controls and constants of a type, asking the exported factories in weight order.</summary>
    public static class Placement
    {
        public static UIModel CreateControl(Host host, NIType type)
        {
            // Select is lazy, so factories after the first one that returns an element are never
            // asked. With weights 1 and 2, if the weight-1 factory answers, the weight-2 factory
            // is not called.
            return host.GetExports<RefnumControlFactory>()
                .Where(f => (string)f.Metadata["Target"] == "Panel")
                .OrderBy(f => (double)f.Metadata["Weight"])
                .Select(f => f.Value.CreateControl(new CreateControlContext(type)))
                .FirstOrDefault(c => c != null);
        }

        public static Literal CreateConstant(Host host, NIType type)
        {
            return host.GetExports<RefnumLiteralFactory>()
                .OrderBy(f => (double)f.Metadata["Weight"])
                .Select(f => f.Value.CreateLiteral(new CreateLiteralContext(type)))
                .FirstOrDefault(c => c != null);
        }

        public static string Describe(Element placed)
        {
            var control = placed as IONameControlModel;
            if (control != null)
            {
                return "I/O name control \"" + control.ToPanelControl().BaseName + "\" of " + control.DataType + ", ShowUserRefresh " + control.ShowUserRefresh
                    + ", ShowType " + control.ShowType + ", " + control.Width + " x " + control.Height + " (min height " + control.MinHeight + ")";
            }
            // Anything that is not an I/O name control is treated as an I/O name constant, so the
            // cast throws for any other element type.
            var constant = (IONameConstant)placed;
            return "I/O name constant of " + constant.DataType + ", ShowType " + constant.ShowType + ", " + constant.Width + " x " + constant.Height;
        }
    }
}

/*
 * Runs the palette command in one of two modes. With a type argument, it places a panel control
 * and a diagram constant of that type through Placement and prints both. Without arguments, it
 * loads every exported resource palette and works through each entry. An entry with an element
 * name becomes a node, printed with its size, terminals and view-model icons. An entry without one
 * places a control or a constant of the entry's data type, depending on whether the palette's
 * identifier is "Panel".
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.Dfir;
using NationalInstruments.Design;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;

namespace IviPluginExample
{
    /// <summary>palette [type]: shows the plug-in's palettes and places every entry, as a user does.</summary>
    public static class PaletteCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            // Any first argument selects the single-type mode, and further arguments are ignored.
            if (args.Length > 0)
            {
                NIType type = Host.ParseType(args[0]);
                PrintPlaced(output, "Panel", type, Placement.CreateControl(host, type));
                PrintPlaced(output, "Diagram", type, Placement.CreateConstant(host, type));
                return;
            }
            foreach (var loader in host.GetExports<ResourcePaletteLoader>())
            {
                // This identifier decides below whether type entries become controls or constants,
                // and how PrintPlaced labels them.
                string paletteId = (string)loader.Metadata["PaletteIdentifier"];
                Palette palette = loader.Value.Load();
                output.WriteLine("Palette " + paletteId + ": " + palette.Name + " (" + loader.Value.GetType().Name + ")");
                foreach (var entry in palette.Entries)
                {
                    output.WriteLine("  " + entry.Name);
                    if (entry.ElementName != null)
                    {
                        PrintNode(host, output, host.CreateElement(entry.ElementName));
                    }
                    else
                    {
                        // Only the palette with identifier "Panel" yields controls; every other
                        // palette yields constants.
                        Element placed = paletteId == "Panel" ? (Element)Placement.CreateControl(host, entry.DataType) : Placement.CreateConstant(host, entry.DataType);
                        PrintPlaced(output, paletteId, entry.DataType, placed);
                    }
                }
            }
        }

        private static void PrintNode(Host host, TextWriter output, Element node)
        {
            string elementName = node.XmlElementName.LocalName;
            output.WriteLine("    " + elementName + " {" + node.XmlElementName.NamespaceName + "}, " + node.Width + " x " + node.Height);
            foreach (var terminal in node.Components.OfType<NodeTerminal>())
            {
                // Each line shows direction, type, hotspot and the display name that the plug-in's
                // resources hold under elementName_terminal_Name.
                output.WriteLine("      " + terminal.Name + ": " + (terminal.Direction == Direction.Input ? "input " : "output ") + terminal.DataType + ", " + terminal.Hotspot
                    + ", \"" + host.GetTerminalName(elementName, terminal.Name) + "\"");
            }
            // Every exported view-model provider is tried, and those returning no NodeViewModel
            // for this node are skipped. A node may therefore print several view models or none.
            foreach (var provider in host.GetExports<ViewModelProvider>())
            {
                var viewModel = provider.Value.CreateViewModel(node) as NodeViewModel;
                if (viewModel != null)
                {
                    // A null resource name is printed as MISSING; otherwise the found resource
                    // name is shown.
                    string resource = viewModel.Foreground.FindResourceName();
                    output.WriteLine("      view model " + viewModel.GetType().Name + ", icon " + viewModel.Foreground
                        + (resource != null ? " found (" + resource + ")" : " MISSING"));
                }
            }
        }

        private static void PrintPlaced(TextWriter output, string paletteId, NIType type, Element placed)
        {
            // The label repeats the Panel-versus-other choice made at placement, and a null
            // element means no factory produced one.
            string what = paletteId == "Panel" ? "control" : "constant";
            output.WriteLine("    " + what + " for " + type + ": " + (placed == null ? "no IVI factory takes it" : Placement.Describe(placed)));
        }
    }
}

/*
 * Checks the editor-facing parts of the plug-in through the shared host. Palette entries are
 * created as elements, and each node's terminal sides, terminal display names and icon are
 * checked. Control and constant creation is then tried for IVI refnum types and for a non-IVI
 * refnum type.
 */
using System.Linq;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Design;
using NationalInstruments.Dfir;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using IviPluginExample;
using Xunit;

namespace IviPlugin.Tests
{
    public class PaletteTests
    {
        private static readonly Host Host = TestDiagrams.SharedHost;

        /// <summary>
        /// Entries without an element name are skipped, which leaves five nodes. Inputs must sit on
        /// the left and outputs on the right, and each terminal name must map to a non-empty
        /// display name. Each node's foreground must name a manifest resource of its owner's
        /// assembly, matched by its path alone or by its path plus a dot suffix, ignoring case.
        /// </summary>
        [Fact]
        public void PaletteNodesHaveNamedTerminalsOnTheirSidesAndIcons()
        {
            var palettes = Host.GetExports<ResourcePaletteLoader>().Select(l => l.Value.Load()).ToList();
            var nodes = palettes.SelectMany(p => p.Entries).Where(e => e.ElementName != null).Select(e => Host.CreateElement(e.ElementName)).ToList();
            Assert.Equal(5, nodes.Count);
            var viewModels = Host.GetExports<ViewModelProvider>().Single().Value;
            foreach (var node in nodes)
            {
                foreach (var terminal in node.Components.OfType<NodeTerminal>())
                {
                    Assert.Equal(terminal.Hotspot.IsOnLeft, terminal.Direction == Direction.Input);
                    Assert.False(string.IsNullOrEmpty(Host.GetTerminalName(node.XmlElementName.LocalName, terminal.Name)));
                }
                var viewModel = (NodeViewModel)viewModels.CreateViewModel(node);
                Assert.NotNull(viewModel.Foreground.FindResourceName());
            }
            // The order of the components is fixed: the terminal names must appear in exactly this
            // sequence.
            var newSession = nodes.Single(n => n.XmlElementName.LocalName == "IviNewSessionNode").Components.OfType<NodeTerminal>();
            Assert.Equal(new[] { "IviSessionIn", "error in", "ResourceName", "IviSessionHandle", "IviSessionOut", "error out" }, newSession.Select(t => t.Name));
            Assert.Equal("IVI Session Handle", Host.GetTerminalName("IviNewSessionNode", "IviSessionHandle"));
        }

        /// <summary>
        /// An IVI class type gets an IONameControlModel that uses the class as its base name, shows
        /// the refresh button, hides the type and has a minimum height of 24. A driver-specific
        /// type gets a constant that shows its type at width 120. A VISA refnum gets neither, so
        /// both calls return null.
        /// </summary>
        [Fact]
        public void IviRefnumsGetAConfiguredControlAndConstantAndOtherRefnumsNone()
        {
            var control = (IONameControlModel)Placement.CreateControl(Host, Host.ParseType("IviDmm"));
            Assert.Equal("IviDmm", control.ToPanelControl().BaseName);
            Assert.True(control.ShowUserRefresh);
            Assert.False(control.ShowType);
            Assert.Equal(24, control.MinHeight);
            var constant = (IONameConstant)Placement.CreateConstant(Host, Host.ParseType("Ag34401:IviDmm"));
            Assert.True(constant.ShowType);
            Assert.Equal(120, constant.Width);
            Assert.Null(Placement.CreateControl(Host, Host.ParseType("Visa.Instr")));
            Assert.Null(Placement.CreateConstant(Host, Host.ParseType("Visa.Instr")));
        }
    }
}

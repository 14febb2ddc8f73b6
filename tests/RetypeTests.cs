/*
 * Checks how a placed node's default IVI type follows its envoy and survives saving.
 * RetypeCommand.PlaceNode returns a node together with its envoy, ReportChange reports a type
 * under a property name on that envoy, and GetIviDefaultType reads the node's resulting type.
 * ElementXml round-trips the node and refuses files stamped with another version.
 */
using System.IO;
using System.Xml.Linq;
using IviPluginExample;
using NationalInstruments.DataTypes;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.SourceModel.Persistence;
using Xunit;

namespace IviPlugin.Tests
{
    public class RetypeTests
    {
        private static readonly Host TheHost = Host.Compose();
        private static readonly NIType IviDmm = Host.ParseType("IviDmm");

        /// <summary>
        /// Only a change reported under the cache signature property, with a set type, retypes the
        /// node. An Unset type, or a change reported under Description, leaves IviDmm in place.
        /// </summary>
        [Fact]
        public void TypeFollowsTheSignatureOfTheUdrOnly()
        {
            Envoy envoy;
            Element node = RetypeCommand.PlaceNode(TheHost, out envoy);
            RetypeCommand.ReportChange(envoy, IviDmm, BasicModelCache.CacheSignaturePropertyName);
            Assert.Equal(IviDmm, RetypeCommand.GetIviDefaultType(node));

            RetypeCommand.ReportChange(envoy, NIType.Unset, BasicModelCache.CacheSignaturePropertyName);
            Assert.Equal(IviDmm, RetypeCommand.GetIviDefaultType(node));

            RetypeCommand.ReportChange(envoy, Host.ParseType("IviScope"), "Description");
            Assert.Equal(IviDmm, RetypeCommand.GetIviDefaultType(node));
        }

        /// <summary>
        /// The saved XML is written to a string and parsed again, so loading sees only what was
        /// written. The driver-specific type must come back on the loaded node.
        /// </summary>
        [Fact]
        public void SaveThenLoadKeepsTheType()
        {
            Envoy envoy;
            Element node = RetypeCommand.PlaceNode(TheHost, out envoy);
            NIType driver = Host.ParseType("Ag34401:IviDmm");
            RetypeCommand.ReportChange(envoy, driver, BasicModelCache.CacheSignaturePropertyName);
            ElementXml xml = RetypeCommand.CreateElementXml(TheHost);

            Element loaded = xml.Load(XElement.Parse(xml.Save(node).ToString()));

            Assert.Equal(node.XmlElementName, loaded.XmlElementName);
            Assert.Equal(driver, RetypeCommand.GetIviDefaultType(loaded));
        }

        /// <summary>
        /// Overwriting the version attribute of a freshly saved node with either of these values
        /// makes Load throw InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("1.0.1f0")]
        [InlineData("1.0.0b2")]
        public void FileOfAnotherVersionIsRefused(string version)
        {
            ElementXml xml = RetypeCommand.CreateElementXml(TheHost);
            XElement saved = xml.Save(TheHost.CreateNode("IviUpcastNode"));
            saved.SetAttributeValue(ElementXml.VersionAttributeName, version);

            Assert.Throws<InvalidDataException>(() => xml.Load(saved));
        }
    }
}

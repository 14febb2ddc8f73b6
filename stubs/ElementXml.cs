// Stand-in for the host program (not the host itself): saving elements to XML and loading them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.DynamicProperties;

namespace NationalInstruments.SourceModel.Persistence
{
    /// <summary>
    /// Saves an element as an XML element named by its XmlElementName, with the version of its
    /// namespace's schema and its exposed properties, and loads such an element back.
    /// </summary>
    public sealed class ElementXml
    {
        public const string VersionAttributeName = "SchemaVersion";

        private readonly List<Lazy<NamespaceSchema, IDictionary<string, object>>> _schemas;
        private readonly XmlParserFactoryRegistry _factories;

        /// <summary>Takes the namespace schemas exported to the host's container, and the element factories.</summary>
        public ElementXml(IEnumerable<Lazy<NamespaceSchema, IDictionary<string, object>>> schemas, XmlParserFactoryRegistry factories)
        {
            _schemas = schemas.ToList();
            _factories = factories;
        }

        public XElement Save(Element element)
        {
            XName name = element.XmlElementName;
            NamespaceSchema schema = FindSchema(name.Namespace)
                ?? throw new InvalidOperationException("No namespace schema for " + name.Namespace);
            var xml = new XElement(name, new XAttribute(VersionAttributeName, schema.Version));
            foreach (PropertySymbol symbol in PropertySymbol.GetExposedProperties(element.GetType()))
            {
                xml.Add(new XAttribute(symbol.Name, symbol.Serializer.Serialize(symbol.Getter(element))));
            }
            return xml;
        }

        /// <summary>Loads an element; refuses a namespace without schema, and a version newer than the schema's or older than its oldest compatible one.</summary>
        public Element Load(XElement xml)
        {
            NamespaceSchema schema = FindSchema(xml.Name.Namespace)
                ?? throw new InvalidDataException("No namespace schema for " + xml.Name.Namespace);
            string versionText = (string)xml.Attribute(VersionAttributeName)
                ?? throw new InvalidDataException(xml.Name + " has no " + VersionAttributeName);
            SchemaVersion version = VersionExtensions.Parse(versionText);
            if (version.CompareTo(schema.Version) > 0)
            {
                throw new InvalidDataException(xml.Name + " was saved with version " + version + ", newer than " + schema.Version);
            }
            if (version.CompareTo(schema.OldestCompatibleVersion) < 0)
            {
                throw new InvalidDataException(xml.Name + " was saved with version " + version + ", older than " + schema.OldestCompatibleVersion);
            }
            Element element = _factories.Create(xml.Name, ElementCreateInfo.ForLoad)
                ?? throw new InvalidDataException("No factory for element " + xml.Name);
            foreach (PropertySymbol symbol in PropertySymbol.GetExposedProperties(element.GetType()))
            {
                XAttribute attribute = xml.Attribute(symbol.Name);
                if (attribute != null)
                {
                    symbol.Setter(element, symbol.Serializer.Deserialize(attribute.Value));
                }
            }
            return element;
        }

        private NamespaceSchema FindSchema(XNamespace xmlNamespace)
        {
            return _schemas.FirstOrDefault(s => s.Metadata.TryGetValue("NamespaceName", out object name) && (string)name == xmlNamespace.NamespaceName)?.Value;
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace IviPluginExample
{
    /// <summary>The host's part: loads the plug-in assembly and composes its parts with MEF.</summary>
    public sealed class Host
    {
        public const string PluginAssemblyName = "NationalInstruments.Ivi.LabVIEW.Extensions.plugin";

        private Host(Assembly pluginAssembly)
        {
            PluginAssembly = pluginAssembly;
            // Thread-safe: test classes that share one host ask for exports in parallel.
            Container = new CompositionContainer(new TypeCatalog(XmlParserFactoryRegistry.LoadableTypes(pluginAssembly).Where(IsLoadable)), true);
            Factories = new XmlParserFactoryRegistry(new[] { pluginAssembly });
        }

        public Assembly PluginAssembly { get; }

        /// <summary>
        /// WPF does not run here: a type whose fields need it (the I/O name control's resource
        /// list), or a type nested in one, can't be reflected on, so the catalog leaves it out.
        /// </summary>
        private static bool IsLoadable(Type type)
        {
            try
            {
                for (Type t = type; t != null; t = t.DeclaringType)
                {
                    t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Select(f => f.FieldType).ToList();
                }
                return true;
            }
            catch (Exception e) when (e is TypeLoadException || e is System.IO.FileNotFoundException)
            {
                return false;
            }
        }

        public CompositionContainer Container { get; }

        /// <summary>The element factories of the plug-in, by element name and namespace.</summary>
        public XmlParserFactoryRegistry Factories { get; }

        public static Host Compose() => new Host(Assembly.Load(PluginAssemblyName));

        public IEnumerable<Lazy<T, IDictionary<string, object>>> GetExports<T>() => Container.GetExports<T, IDictionary<string, object>>();

        /// <summary>Reads a type written as the command line writes it: Int32, IviDmm, Ag34401:IviDmm, Visa.Instr, tag:IviDmm.</summary>
        public static NIType ParseType(string text) => (NIType)PropertySerializers.DataTypeSerializer.Deserialize(text);

        /// <summary>Places a new element of that name, as a user does from a palette.</summary>
        public Element CreateElement(XName elementName)
        {
            var element = Factories.Create(elementName, null);
            if (element == null)
            {
                throw new ArgumentException("No factory for element " + elementName);
            }
            return element;
        }

        /// <summary>Places a new node of that element name in the plug-in's namespace.</summary>
        public Element CreateNode(string elementName)
        {
            var name = Factories.ElementNames.FirstOrDefault(n => n.LocalName == elementName);
            if (name == null)
            {
                throw new ArgumentException("No factory for element " + elementName);
            }
            return CreateElement(name);
        }

        /// <summary>The display name of a node's terminal, from the resources that the plug-in's assembly exports.</summary>
        public string GetTerminalName(string elementName, string terminalIdentifier)
        {
            var resources = GetExports<IAssemblyResources>()
                .First(e => (string)e.Metadata["AssemblyName"] == PluginAssembly.GetName().Name).Value.GetResources();
            return resources.GetString(elementName + "_" + terminalIdentifier + "_Name");
        }
    }
}

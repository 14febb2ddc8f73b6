// Stand-in for the host program (not the host itself): saved properties, data type text and namespace schemas.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.DynamicProperties
{
    /// <summary>A property that an element type exposes and saves.</summary>
    public sealed class PropertySymbol
    {
        private static readonly List<PropertySymbol> _registered = new List<PropertySymbol>();

        internal PropertySymbol(string name, Type ownerType, Func<Element, object> getter, Action<Element, object> setter, PropertySerializer serializer, object defaultValue)
        {
            Name = name;
            OwnerType = ownerType;
            Getter = getter;
            Setter = setter;
            Serializer = serializer;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public Type OwnerType { get; }

        public Func<Element, object> Getter { get; }

        public Action<Element, object> Setter { get; }

        public PropertySerializer Serializer { get; }

        public object DefaultValue { get; }

        internal static void Register(PropertySymbol symbol)
        {
            lock (_registered)
            {
                _registered.Add(symbol);
            }
        }

        /// <summary>The properties exposed by a type and its base types.</summary>
        public static IEnumerable<PropertySymbol> GetExposedProperties(Type type)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            for (Type t = type.BaseType; t != null; t = t.BaseType)
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            }
            lock (_registered)
            {
                return _registered.Where(s => s.OwnerType.IsAssignableFrom(type)).ToList();
            }
        }
    }
}

namespace NationalInstruments.SourceModel.Persistence
{
    /// <summary>Turns a property value into text and back.</summary>
    public abstract class PropertySerializer
    {
        public abstract string Serialize(object value);

        public abstract object Deserialize(string text);
    }

    public static class PropertySerializers
    {
        public static PropertySerializer DataTypeSerializer { get; } = new DataTypeTextSerializer();

        /// <summary>
        /// Data types as text: Unset, Void, Boolean, Int16, Int32, UInt32, UInt8, String, Error; IviDmm (an
        /// IVI class, NI/Ivi/IviDmm.udr/IviDmm); Ag34401:IviDmm (a specific driver implementing
        /// it); Visa.Instr (class Instr of UDR namespace Visa); tag: before any of these.
        /// </summary>
        private sealed class DataTypeTextSerializer : PropertySerializer
        {
            public override string Serialize(object value) => ((NIType)value).ToString();

            public override object Deserialize(string text)
            {
                var kind = RefnumOrTag.Refnum;
                if (text.StartsWith("tag:", StringComparison.Ordinal))
                {
                    kind = RefnumOrTag.Tag;
                    text = text.Substring(4);
                }
                if (text == "Unset" && kind == RefnumOrTag.Refnum)
                {
                    return NIType.Unset;
                }
                var primitive = typeof(NITypes).GetProperty(text, BindingFlags.Public | BindingFlags.Static);
                if (primitive != null && kind == RefnumOrTag.Refnum)
                {
                    return (NIType)primitive.GetValue(null);
                }
                int colon = text.IndexOf(':');
                if (colon > 0)
                {
                    NIType iviClass = UdrType("Ivi", text.Substring(colon + 1), true, RefnumOrTag.Refnum);
                    return UdrType("Ivi", text.Substring(0, colon), false, kind, iviClass);
                }
                int dot = text.IndexOf('.');
                if (dot > 0)
                {
                    return UdrType(text.Substring(0, dot), text.Substring(dot + 1), false, kind);
                }
                if (text.Length == 0 || !text.All(char.IsLetterOrDigit))
                {
                    throw new FormatException("Not a data type: " + text);
                }
                return UdrType("Ivi", text, true, kind);
            }

            private static NIType UdrType(string udrNamespace, string className, bool isInterface, RefnumOrTag kind, params NIType[] interfaces)
            {
                var name = new QualifiedName(new[] { "NI", udrNamespace, className + ".udr", className });
                return NIType.CreateUdrType(name, udrNamespace, isInterface, kind, interfaces);
            }
        }
    }

    /// <summary>Marks the static method that creates an element of this name when a file is loaded.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlParserFactoryMethodAttribute : Attribute
    {
        public XmlParserFactoryMethodAttribute(string elementName, string namespaceName)
        {
            ElementName = elementName;
            NamespaceName = namespaceName;
        }

        public string ElementName { get; }

        public string NamespaceName { get; }
    }

    /// <summary>The [XmlParserFactoryMethod] factories of a set of assemblies, by element name and namespace.</summary>
    public sealed class XmlParserFactoryRegistry
    {
        private readonly Dictionary<System.Xml.Linq.XName, MethodInfo> _factories = new Dictionary<System.Xml.Linq.XName, MethodInfo>();

        public XmlParserFactoryRegistry(IEnumerable<Assembly> assemblies)
        {
            foreach (var method in assemblies.SelectMany(LoadableTypes).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)))
            {
                var attribute = method.GetCustomAttribute<XmlParserFactoryMethodAttribute>();
                if (attribute != null)
                {
                    _factories[System.Xml.Linq.XName.Get(attribute.ElementName, attribute.NamespaceName)] = method;
                }
            }
        }

        public IEnumerable<System.Xml.Linq.XName> ElementNames => _factories.Keys;

        /// <summary>The types of the assembly that load; those needing an absent assembly (WPF under Mono) are left out.</summary>
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Creates an element of that name through its factory, or null when none is registered.</summary>
        public Element Create(System.Xml.Linq.XName elementName, IElementCreateInfo createInfo)
        {
            MethodInfo factory;
            return _factories.TryGetValue(elementName, out factory) ? (Element)factory.Invoke(null, new object[] { createInfo }) : null;
        }
    }

    /// <summary>Exports a namespace schema for the XML namespace and current version it parses.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ParsableNamespaceSchemaAttribute : ExportAttribute
    {
        public ParsableNamespaceSchemaAttribute(string namespaceName, string currentVersion)
            : base(typeof(NamespaceSchema))
        {
            NamespaceName = namespaceName;
            CurrentVersion = currentVersion;
        }

        public string NamespaceName { get; }

        public string CurrentVersion { get; }
    }

    /// <summary>The versions of one XML namespace that an assembly writes and reads.</summary>
    public abstract class NamespaceSchema
    {
        protected NamespaceSchema(Assembly assembly)
        {
            Assembly = assembly;
        }

        public Assembly Assembly { get; }

        public SchemaVersion Version { get; protected set; }

        public SchemaVersion OldestCompatibleVersion { get; protected set; }

        public abstract string FeatureSetName { get; }

        public abstract string NamespaceName { get; }
    }

    /// <summary>A schema version such as 1.0.0f0: major.minor.fix, a phase letter and a build.</summary>
    public sealed class SchemaVersion : IComparable<SchemaVersion>
    {
        private const string Phases = "dabf";

        internal SchemaVersion(int[] parts, string text)
        {
            Parts = parts;
            Text = text;
        }

        internal int[] Parts { get; }

        public string Text { get; }

        public int CompareTo(SchemaVersion other)
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                int c = Parts[i].CompareTo(other.Parts[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }

        public override string ToString() => Text;

        internal static SchemaVersion Parse(string text)
        {
            var match = System.Text.RegularExpressions.Regex.Match(text, @"^(\d+)\.(\d+)\.(\d+)([dabf])(\d+)$");
            if (!match.Success)
            {
                throw new FormatException("Not a schema version: " + text);
            }
            return new SchemaVersion(new[]
            {
                int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value),
                Phases.IndexOf(match.Groups[4].Value[0]), int.Parse(match.Groups[5].Value)
            }, text);
        }
    }

    public static class VersionExtensions
    {
        public static SchemaVersion Parse(string version) => SchemaVersion.Parse(version);
    }
}

namespace NationalInstruments.Foundation
{
    /// <summary>Keeps members from being trimmed.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}

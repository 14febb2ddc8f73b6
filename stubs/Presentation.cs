// Stand-in for the host program (not the host itself): palettes, view models and the editor's export attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel
{
    /// <summary>Exports a palette loader for the palette of that identifier ("Diagram", "Panel").</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportPaletteLoaderAttribute : ExportAttribute
    {
        public ExportPaletteLoaderAttribute(string paletteIdentifier)
            : base(typeof(ResourcePaletteLoader))
        {
            PaletteIdentifier = paletteIdentifier;
        }

        public string PaletteIdentifier { get; }
    }

    /// <summary>
    /// Loads a palette from an XML resource embedded in the loader's assembly:
    /// &lt;Palette Name="..."&gt; holding &lt;Node Name="..." Element="..." Namespace="..."/&gt; entries,
    /// which place a node, and &lt;Type Name="..." DataType="..."/&gt; entries, which place a constant
    /// or control of a data type.
    /// </summary>
    public abstract class ResourcePaletteLoader
    {
        protected abstract string ResourcePath { get; }

        public Palette Load()
        {
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(ResourcePath))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("No palette resource " + ResourcePath + " in " + GetType().Assembly.GetName().Name);
                }
                XElement root = XDocument.Load(stream).Root;
                var entries = root.Elements().Select(e => new PaletteEntry(
                    (string)e.Attribute("Name"),
                    e.Attribute("Element") == null ? null : XName.Get((string)e.Attribute("Element"), (string)e.Attribute("Namespace") ?? string.Empty),
                    e.Attribute("DataType") == null ? NIType.Unset : (NIType)PropertySerializers.DataTypeSerializer.Deserialize((string)e.Attribute("DataType"))));
                return new Palette((string)root.Attribute("Name"), entries);
            }
        }
    }

    public sealed class Palette
    {
        public Palette(string name, IEnumerable<PaletteEntry> entries)
        {
            Name = name;
            Entries = entries.ToList();
        }

        public string Name { get; }

        public IReadOnlyList<PaletteEntry> Entries { get; }
    }

    /// <summary>A palette entry: a node of an element name, or a constant or control of a data type.</summary>
    public sealed class PaletteEntry
    {
        public PaletteEntry(string name, XName elementName, NIType dataType)
        {
            Name = name;
            ElementName = elementName;
            DataType = dataType;
        }

        public string Name { get; }

        public XName ElementName { get; }

        public NIType DataType { get; }
    }
}

namespace NationalInstruments.Design
{
    using NationalInstruments.SourceModel;

    /// <summary>The view model of a node on a diagram.</summary>
    public class NodeViewModel
    {
        public NodeViewModel(Node model)
        {
            Model = model;
        }

        public Node Model { get; }

        /// <summary>The icon drawn on the node.</summary>
        protected virtual ResourceUri ForegroundUri => null;

        public ResourceUri Foreground => ForegroundUri;
    }
}

namespace NationalInstruments.Shell
{
    using NationalInstruments.SourceModel;

    /// <summary>Exports a view model provider for an editor control and the namespace of the models it serves.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportProvideViewModelsAttribute : ExportAttribute
    {
        public ExportProvideViewModelsAttribute(Type editorControlType, string supportedModels)
            : base(typeof(ViewModelProvider))
        {
            EditorControlType = editorControlType;
            SupportedModels = supportedModels;
        }

        public Type EditorControlType { get; }

        public string SupportedModels { get; }
    }

    /// <summary>Makes the view models of the model types it supports.</summary>
    public class ViewModelProvider
    {
        private readonly Dictionary<Type, Func<Element, object>> _factories = new Dictionary<Type, Func<Element, object>>();
        private bool _loaded;

        protected virtual void AddSupportedModels()
        {
        }

        protected void AddSupportedModel<TModel>(Func<TModel, object> createViewModel) where TModel : Element
        {
            _factories[typeof(TModel)] = e => createViewModel((TModel)e);
        }

        /// <summary>The view model of a model, or null when the model's type is not supported.</summary>
        public object CreateViewModel(Element model)
        {
            if (!_loaded)
            {
                AddSupportedModels();
                _loaded = true;
            }
            Func<Element, object> factory;
            return _factories.TryGetValue(model.GetType(), out factory) ? factory(model) : null;
        }
    }
}

namespace NationalInstruments.VI.Design
{
    /// <summary>The editor control of a VI's diagram.</summary>
    public class VIDiagramControl
    {
    }
}

namespace NationalInstruments.Dfir.Transforms
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.ExecutionFramework.Model
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.ExecutionFramework.Annotations
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VI.SemanticAnalysis
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.VI.DependencyCollection
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

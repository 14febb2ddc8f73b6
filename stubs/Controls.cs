// Stand-in for the host program (not the host itself): I/O name controls and constants, their factories and view models, and target scopes.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.SourceModel;

namespace NationalInstruments.Controls
{
    /// <summary>Which way data flows through a control or terminal.</summary>
    public enum Directionality
    {
        Input,
        Output
    }

    /// <summary>An element with a direction.</summary>
    public interface IDirectionalControl
    {
        Directionality Directionality { get; }
    }
}

namespace NationalInstruments.SourceModel
{
    using NationalInstruments.SourceModel.Envoys;

    /// <summary>A scope that resolves the names of the types defined in it.</summary>
    public interface ITargetScope
    {
        /// <summary>The envoy of the UDR class of that name, or null; its CreateType() makes the class's type.</summary>
        Envoy GetUdrClass(QualifiedName name);
    }

    /// <summary>Sets a property so that the open transaction, if any, can undo and redo it.</summary>
    internal static class ModelProperty
    {
        public static void Set<T>(Element owner, string name, T oldValue, T newValue, Action<T> apply)
        {
            apply(newValue);
            TransactionRecruiter.EnlistPropertyItem(owner, name, oldValue, newValue, (v, reason) => apply(v), TransactionHints.Semantic);
        }
    }
}

namespace NationalInstruments.Controls.SourceModel
{
    using NationalInstruments.MocCommon.SourceModel;
    using NationalInstruments.PanelCommon.SourceModel;

    /// <summary>An I/O name control on a panel: a refnum of a UDR class whose value is a resource name.</summary>
    public class IONameControlModel : UIModel
    {
        private NIType _dataType;
        private bool _allowUndefinedValues;
        private MultipleSelectionModes _multipleSelectionMode;

        public IONameControlModel()
        {
            PanelControl = new PanelControl(this);
        }

        public static IONameControlModel Create(IElementCreateInfo info)
        {
            var model = new IONameControlModel();
            model.Initialize(info);
            return model;
        }

        internal PanelControl PanelControl { get; }

        /// <summary>The refnum type; UdrClass and UdrNamespace follow it.</summary>
        public NIType DataType
        {
            get { return _dataType; }
            set { ModelProperty.Set(this, nameof(DataType), _dataType, value, v => _dataType = v); }
        }

        public string UdrClass => DataType.GetRefnumUdrClass();

        public string UdrNamespace => DataType.GetRefnumUdrNamespace();

        public bool ShowUserRefresh { get; set; }

        public bool ShowType { get; set; }

        public bool AllowUndefinedValues
        {
            get { return _allowUndefinedValues; }
            set { ModelProperty.Set(this, nameof(AllowUndefinedValues), _allowUndefinedValues, value, v => _allowUndefinedValues = v); }
        }

        public MultipleSelectionModes MultipleSelectionMode
        {
            get { return _multipleSelectionMode; }
            set { ModelProperty.Set(this, nameof(MultipleSelectionMode), _multipleSelectionMode, value, v => _multipleSelectionMode = v); }
        }

        /// <summary>The target scope that the control lives in, or null.</summary>
        public ITargetScope ParentScope => TargetScopeServiceHelpers.GetOwningTrueTargetScope(this);
    }
}

namespace NationalInstruments.Controls.Design
{
    using NationalInstruments.Controls.SourceModel;
    using NationalInstruments.Design;
    using NationalInstruments.ExecutionFramework;
    using NationalInstruments.MocCommon.Design;

    /// <summary>The view model of an I/O name control.</summary>
    public class IONameControlViewModel : IElementViewModel, INameInstanceDataAccessor
    {
        private readonly IONameControlModel _model;

        public IONameControlViewModel(IONameControlModel model)
        {
            _model = model;
        }

        public object Model => _model;

        public Element Element => _model;

        /// <summary>The control's UDR namespace and class as they are now.</summary>
        public InstanceDataDictionary InstanceData => new InstanceDataDictionary(_model.UdrNamespace, _model.UdrClass);

        public TransactionManager TransactionManager => _model.TransactionManager;
    }
}

namespace NationalInstruments.MocCommon.SourceModel
{
    /// <summary>How several selected names are put into one value.</summary>
    public enum MultipleSelectionModes
    {
        None,
        ConcatenatedFormattedString
    }

    /// <summary>What a literal factory is asked for.</summary>
    public interface ICreateLiteralContext
    {
        NIType Type { get; }
    }

    /// <summary>A request for a constant of a type, as the host makes it.</summary>
    public class CreateLiteralContext : ICreateLiteralContext
    {
        public CreateLiteralContext(NIType type)
        {
            Type = type;
        }

        public NIType Type { get; }
    }

    /// <summary>Exports a literal factory; the weight orders the factories the host asks.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportLiteralFactoryAttribute : ExportAttribute
    {
        public ExportLiteralFactoryAttribute(double weight)
            : base(typeof(RefnumLiteralFactory))
        {
            Weight = weight;
        }

        public double Weight { get; }
    }

    /// <summary>Makes constants for the refnum types its predicates take.</summary>
    public class RefnumLiteralFactory
    {
        private readonly List<KeyValuePair<Func<ICreateLiteralContext, bool>, Func<ICreateLiteralContext, Literal>>> _predicates =
            new List<KeyValuePair<Func<ICreateLiteralContext, bool>, Func<ICreateLiteralContext, Literal>>>();

        protected void AddPredicate(Func<ICreateLiteralContext, bool> predicate, Func<ICreateLiteralContext, Literal> create)
        {
            _predicates.Add(new KeyValuePair<Func<ICreateLiteralContext, bool>, Func<ICreateLiteralContext, Literal>>(predicate, create));
        }

        /// <summary>The constant from the first predicate that takes the type, or null when none does.</summary>
        public Literal CreateLiteral(ICreateLiteralContext context)
        {
            foreach (var entry in _predicates)
            {
                if (entry.Key(context))
                {
                    return entry.Value(context);
                }
            }
            return null;
        }

        /// <summary>An I/O name constant of the context's type.</summary>
        protected static IONameConstant CreateIONameConstant(ICreateLiteralContext context)
        {
            return new IONameConstant { DataType = context.Type };
        }
    }

    /// <summary>An I/O name constant on a diagram.</summary>
    public class IONameConstant : Literal
    {
        private NIType _dataType;
        private bool _allowUndefinedValues;
        private MultipleSelectionModes _multipleSelectionMode;

        /// <summary>The refnum type; UdrClass and UdrNamespace follow it.</summary>
        public NIType DataType
        {
            get { return _dataType; }
            set { ModelProperty.Set(this, nameof(DataType), _dataType, value, v => _dataType = v); }
        }

        public string UdrClass => DataType.GetRefnumUdrClass();

        public string UdrNamespace => DataType.GetRefnumUdrNamespace();

        public bool ShowType { get; set; }

        public bool AllowUndefinedValues
        {
            get { return _allowUndefinedValues; }
            set { ModelProperty.Set(this, nameof(AllowUndefinedValues), _allowUndefinedValues, value, v => _allowUndefinedValues = v); }
        }

        public MultipleSelectionModes MultipleSelectionMode
        {
            get { return _multipleSelectionMode; }
            set { ModelProperty.Set(this, nameof(MultipleSelectionMode), _multipleSelectionMode, value, v => _multipleSelectionMode = v); }
        }

        /// <summary>The target scope that the constant lives in, or null.</summary>
        public ITargetScope ParentScope => TargetScopeServiceHelpers.GetOwningTrueTargetScope(this);
    }
}

namespace NationalInstruments.MocCommon.Design
{
    using NationalInstruments.Design;
    using NationalInstruments.ExecutionFramework;
    using NationalInstruments.MocCommon.SourceModel;

    /// <summary>A view model of an element with name-control instance data.</summary>
    public interface INameInstanceDataAccessor
    {
        InstanceDataDictionary InstanceData { get; }

        TransactionManager TransactionManager { get; }
    }

    /// <summary>The view model of an I/O name constant.</summary>
    public class IONameConstantViewModel : IElementViewModel, INameInstanceDataAccessor
    {
        private readonly IONameConstant _literal;

        public IONameConstantViewModel(IONameConstant literal)
        {
            _literal = literal;
        }

        public Literal Literal => _literal;

        public object Model => _literal;

        public Element Element => _literal;

        /// <summary>The constant's UDR namespace and class as they are now.</summary>
        public InstanceDataDictionary InstanceData => new InstanceDataDictionary(_literal.UdrNamespace, _literal.UdrClass);

        public TransactionManager TransactionManager => _literal.TransactionManager;
    }
}

namespace NationalInstruments.PanelCommon.SourceModel
{
    using NationalInstruments.Controls.SourceModel;

    /// <summary>What a control factory is asked for.</summary>
    public interface ICreateControlContext
    {
        NIType Type { get; }
    }

    /// <summary>A request for a control of a type, as the host makes it.</summary>
    public class CreateControlContext : ICreateControlContext
    {
        public CreateControlContext(NIType type)
        {
            Type = type;
        }

        public NIType Type { get; }
    }

    /// <summary>Exports a control factory for a palette target ("Panel"); the weight orders the factories.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportControlFactoryAttribute : ExportAttribute
    {
        public ExportControlFactoryAttribute(string target, double weight)
            : base(typeof(RefnumControlFactory))
        {
            Target = target;
            Weight = weight;
        }

        public string Target { get; }

        public double Weight { get; }
    }

    /// <summary>Makes controls for the refnum types its predicates take.</summary>
    public class RefnumControlFactory
    {
        private readonly List<Mapping> _mappings = new List<Mapping>();

        /// <summary>
        /// Maps the types <paramref name="predicate"/> takes to a control that <paramref name="create"/>
        /// makes and <paramref name="configure"/> sets up. <paramref name="modelType"/>, the type of the
        /// model made, may be null.
        /// </summary>
        protected void AddPredicateMapping(Func<ICreateControlContext, bool> predicate, Type modelType, Func<UIModel> create, Action<ICreateControlContext, UIModel> configure)
        {
            _mappings.Add(new Mapping { Predicate = predicate, Create = create, Configure = configure });
        }

        /// <summary>The configured control from the first mapping that takes the type, or null when none does.</summary>
        public UIModel CreateControl(ICreateControlContext context)
        {
            foreach (var mapping in _mappings)
            {
                if (mapping.Predicate(context))
                {
                    UIModel model = mapping.Create();
                    mapping.Configure?.Invoke(context, model);
                    return model;
                }
            }
            return null;
        }

        /// <summary>Gives an I/O name control the context's type and the generic base name.</summary>
        protected void ConfigureGenericNameControl(ICreateControlContext context, UIModel model)
        {
            var nameControl = model as IONameControlModel;
            if (nameControl == null)
            {
                return;
            }
            nameControl.DataType = context.Type;
            nameControl.ToPanelControl().BaseName = "I/O Name";
        }

        private sealed class Mapping
        {
            public Func<ICreateControlContext, bool> Predicate;
            public Func<UIModel> Create;
            public Action<ICreateControlContext, UIModel> Configure;
        }
    }

    /// <summary>A control as the panel shows it: its label's base name.</summary>
    public sealed class PanelControl
    {
        private string _baseName;

        internal PanelControl(UIModel model)
        {
            Model = model;
        }

        public UIModel Model { get; }

        public string BaseName
        {
            get { return _baseName; }
            set { ModelProperty.Set(Model, nameof(BaseName), _baseName, value, v => _baseName = v); }
        }
    }

    public static class PanelControlExtensions
    {
        /// <summary>The panel control of an I/O name control.</summary>
        public static PanelControl ToPanelControl(this IONameControlModel model) => model.PanelControl;
    }
}

namespace NationalInstruments.VI.SourceModel
{
    /// <summary>Dependencies of elements on the type definitions of their types.</summary>
    public static class TypeDefinitionSupport
    {
        private static readonly ConditionalWeakTable<Element, TypeDefinitionDependency> Dependencies = new ConditionalWeakTable<Element, TypeDefinitionDependency>();

        /// <summary>Makes the element depend on the definition of <paramref name="type"/> (none for a type without one).</summary>
        public static void SetTypeDefinitionDependencies(NIType type, Element element)
        {
            QualifiedName name = type.GetTypeDefinitionQualifiedName();
            TypeDefinitionDependency oldValue = GetTypeDefinitionDependency(element);
            TypeDefinitionDependency newValue = name == null ? null : new TypeDefinitionDependency(element, name);
            ModelProperty.Set(element, "TypeDefinitionDependency", oldValue, newValue, v => Store(element, v));
        }

        /// <summary>The element's dependency on a type definition, or null.</summary>
        public static TypeDefinitionDependency GetTypeDefinitionDependency(Element element)
        {
            TypeDefinitionDependency dependency;
            return Dependencies.TryGetValue(element, out dependency) ? dependency : null;
        }

        private static void Store(Element element, TypeDefinitionDependency dependency)
        {
            lock (Dependencies)
            {
                Dependencies.Remove(element);
                if (dependency != null)
                {
                    Dependencies.Add(element, dependency);
                }
            }
        }
    }
}

/*
 * Shows how an IviNewSessionNode's IviDefaultType follows the type definition it depends on.
 * PlaceNode puts the node in a rooted element and resolves its type-definition dependency to a
 * rooted envoy. ReportChange then sets the envoy's signature and notifies dependents three times:
 * first naming an unrelated property, then the signature property with the given type, then the
 * signature property with Unset. The node is saved to XML, reloaded from the text and compiled
 * with nothing wired, so the session terminals' propagated types can be printed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.DynamicProperties;
using NationalInstruments.Linking;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.SourceModel.Persistence;

namespace IviPluginExample
{
    /// <summary>retype &lt;type&gt;: an IVI node follows the IviDefault UDR's type, and saves and loads with it.</summary>
    public static class RetypeCommand
    {
        public static void Run(Host host, TextWriter output, string[] args)
        {
            NIType type = Host.ParseType(args[0]);
            Envoy envoy;
            Element node = PlaceNode(host, out envoy);
            output.WriteLine("IviDefaultType of a new IviNewSessionNode: " + GetIviDefaultType(node));
            // This first change names Description, so the printed type shows what the node does
            // when a property other than the signature is reported.
            ReportChange(envoy, type, "Description");
            output.WriteLine("Signature " + type + ", another property (Description) changed: " + GetIviDefaultType(node));
            ReportChange(envoy, type, BasicModelCache.CacheSignaturePropertyName);
            output.WriteLine("Signature " + type + " changed: " + GetIviDefaultType(node));
            // Setting Unset as the signature shows what IviDefaultType becomes when the envoy
            // reports no type.
            ReportChange(envoy, NIType.Unset, BasicModelCache.CacheSignaturePropertyName);
            output.WriteLine("Signature Unset changed: " + GetIviDefaultType(node));

            var xml = CreateElementXml(host);
            XElement saved = xml.Save(node);
            output.WriteLine("Saved:");
            output.WriteLine("  " + saved);
            // Loading from the saved text, not the saved XElement, makes the type pass through a
            // string round trip.
            Element loaded = xml.Load(XElement.Parse(saved.ToString()));
            output.WriteLine("Loaded: IviDefaultType " + GetIviDefaultType(loaded));

            // An empty wired list leaves both session terminals unwired, so their printed types
            // come from type propagation of the loaded node.
            CompiledNode compiled = new HostCompiler(host).Compile(loaded, new KeyValuePair<string, NIType>[0]);
            output.WriteLine("Compiled with IviSessionIn unwired:");
            foreach (var terminal in compiled.DfirNode.Terminals.Where(t => t.Identifier == "IviSessionIn" || t.Identifier == "IviSessionOut"))
            {
                output.WriteLine("  " + terminal.Identifier + ": " + terminal.DataType);
            }
        }

        /// <summary>Places a New Session node in a rooted VI, and resolves its dependency to a rooted envoy of the IviDefault UDR.</summary>
        public static Element PlaceNode(Host host, out Envoy envoy)
        {
            var vi = new Element();
            // The VI and the envoy each get their own root and transaction manager.
            vi.MakeRoot(new TransactionManager());
            Element node = host.CreateNode("IviNewSessionNode");
            vi.AddChild(node);
            // The node's first TypeDefinitionDependency is taken, and its TargetName names the
            // envoy created for it.
            Dependency dependency = ((IQualifiedSource)node).Dependencies.FirstOrDefaultOfType<TypeDefinitionDependency>(node);
            envoy = new Envoy(dependency.TargetName);
            envoy.MakeRoot(new TransactionManager());
            dependency.Resolve(envoy);
            return node;
        }

        /// <summary>Sets the envoy's signature cache and tells its dependents that the named property changed.</summary>
        public static void ReportChange(Envoy envoy, NIType signature, string propertyName)
        {
            envoy.SignatureType = signature;
            // Wait blocks until the notification has finished, so the caller's next read of
            // IviDefaultType sees its effect.
            envoy.NotifyExportsChangedAsync(ExportsChangedData.ForPropertyChange(propertyName)).Wait();
        }

        /// <summary>
        /// The serializer is built from the host's exported namespace schemas and the plug-in's
        /// element factories.
        /// </summary>
        public static ElementXml CreateElementXml(Host host) => new ElementXml(host.GetExports<NamespaceSchema>(), host.Factories);

        public static NIType GetIviDefaultType(Element node)
        {
            // The property is found by name among the exposed property symbols of the node's
            // runtime type; First throws if none is named IviDefaultType.
            return (NIType)PropertySymbol.GetExposedProperties(node.GetType()).First(s => s.Name == "IviDefaultType").Getter(node);
        }
    }
}

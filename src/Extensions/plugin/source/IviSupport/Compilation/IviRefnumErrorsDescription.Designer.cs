namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.source.IviSupport.Compilation {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class IviRefnumErrorsDescription {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal IviRefnumErrorsDescription() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NationalInstruments.Ivi.LabVIEW.Extensions.plugin.source.IviSupport.Compilation.IviRefnumErrorsDescription", typeof(IviRefnumErrorsDescription).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The type wired to the type input must be an IVI specific driver refnum that implements the IVI class of the refnum wired to the IVI class refnum input..
        /// </summary>
        internal static string IviDowncastTypeIncompatibleError {
            get {
                return ResourceManager.GetString("IviDowncastTypeIncompatibleError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The type wired to the type input must be an IVI class refnum that the IVI specific driver refnum wired to the IVI specific refnum input implements..
        /// </summary>
        internal static string IviUpcastTypeIncompatibleError {
            get {
                return ResourceManager.GetString("IviUpcastTypeIncompatibleError", resourceCulture);
            }
        }
    }
}

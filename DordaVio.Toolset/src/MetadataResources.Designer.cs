namespace DordaVio.Toolset {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class MetadataResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal MetadataResources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DordaVio.Toolset.MetadataResources", typeof(MetadataResources).Assembly);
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
        ///   Looks up a localized string similar to {0} (model version {1}).
        /// </summary>
        internal static string CreateSetup_ModelProjectAndVersionFormat {
            get {
                return ResourceManager.GetString("CreateSetup_ModelProjectAndVersionFormat", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to (none).
        /// </summary>
        public static string CreateSetup_NullAutoCodingKeyProjectName {
            get {
                return ResourceManager.GetString("CreateSetup_NullAutoCodingKeyProjectName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The metadata cache holds more than one copy of the same metadata; only the first copy found is used..
        /// </summary>
        internal static string Error_DuplicateEntriesInMetdataCache {
            get {
                return ResourceManager.GetString("Error_DuplicateEntriesInMetdataCache", resourceCulture);
            }
        }
    }
}

namespace DordaVio.Toolset.MetadataInstaller {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MetadataInstallerResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal MetadataInstallerResources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DordaVio.Toolset.MetadataInstaller.MetadataInstallerResources", typeof(MetadataInstallerResources).Assembly);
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
        ///   Looks up a localized string similar to Failed to install the capabilities token '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallCapabilitiesToken {
            get {
                return ResourceManager.GetString("FailedToInstallCapabilitiesToken", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the code package '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallCodePackage {
            get {
                return ResourceManager.GetString("FailedToInstallCodePackage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the file '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallFile {
            get {
                return ResourceManager.GetString("FailedToInstallFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the library file '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallLibraryFile {
            get {
                return ResourceManager.GetString("FailedToInstallLibraryFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the metadata in '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallMetadata {
            get {
                return ResourceManager.GetString("FailedToInstallMetadata", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the setup '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallSetup {
            get {
                return ResourceManager.GetString("FailedToInstallSetup", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to install the watch page '{0}': {1}.
        /// </summary>
        internal static string FailedToInstallWatchPage {
            get {
                return ResourceManager.GetString("FailedToInstallWatchPage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The file '{0}' already exists. Do you want to replace it? Choose No to keep both files..
        /// </summary>
        internal static string FileAlreadyExistsMessage {
            get {
                return ResourceManager.GetString("FileAlreadyExistsMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to File Already Exists.
        /// </summary>
        internal static string FileAlreadyExistsMessageBoxTitle {
            get {
                return ResourceManager.GetString("FileAlreadyExistsMessageBoxTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The file '{0}' could not be found..
        /// </summary>
        internal static string FileNotFound {
            get {
                return ResourceManager.GetString("FileNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Files of type '{0}' have no '{1}' action registered on this computer..
        /// </summary>
        internal static string FileTypeDoesNotHaveVerbRegistered {
            get {
                return ResourceManager.GetString("FileTypeDoesNotHaveVerbRegistered", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The file '{0}' has no file extension, so it cannot be installed..
        /// </summary>
        internal static string NoFileExtension {
            get {
                return ResourceManager.GetString("NoFileExtension", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the capabilities token '{0}'..
        /// </summary>
        internal static string SuccessfullyInstalledCapabilitiesToken {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledCapabilitiesToken", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the code package '{0}'..
        /// </summary>
        internal static string SuccessfullyInstalledCodePackage {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledCodePackage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the library file '{0}' as '{1}'..
        /// </summary>
        internal static string SuccessfullyInstalledLibraryFile {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledLibraryFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the metadata {0}..
        /// </summary>
        internal static string SuccessfullyInstalledMetadata {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledMetadata", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the setup '{0}' as '{1}'..
        /// </summary>
        internal static string SuccessfullyInstalledSetup {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledSetup", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installed the watch page '{0}' as '{1}'..
        /// </summary>
        internal static string SuccessfullyInstalledWatchPage {
            get {
                return ResourceManager.GetString("SuccessfullyInstalledWatchPage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Toolset Installer.
        /// </summary>
        internal static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
    }
}

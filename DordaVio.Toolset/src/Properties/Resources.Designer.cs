namespace DordaVio.Toolset.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DordaVio.Toolset.Properties.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Failed.
        /// </summary>
        internal static string CloningState_Failed {
            get {
                return ResourceManager.GetString("CloningState_Failed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Processing.
        /// </summary>
        internal static string CloningState_Processing {
            get {
                return ResourceManager.GetString("CloningState_Processing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Queued.
        /// </summary>
        internal static string CloningState_Queued {
            get {
                return ResourceManager.GetString("CloningState_Queued", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Complete.
        /// </summary>
        internal static string CloningState_Succeeded {
            get {
                return ResourceManager.GetString("CloningState_Succeeded", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to &lt;corrupt text&gt;.
        /// </summary>
        internal static string CorruptStringEventDecode {
            get {
                return ResourceManager.GetString("CorruptStringEventDecode", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Filter.
        /// </summary>
        internal static string DefaultFilterWatermark {
            get {
                return ResourceManager.GetString("DefaultFilterWatermark", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The metadata contains more than one assembly of the same name..
        /// </summary>
        internal static string MetadataContext_InvalidFiles {
            get {
                return ResourceManager.GetString("MetadataContext_InvalidFiles", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The data was saved by a newer version of the Toolset and cannot be read..
        /// </summary>
        internal static string PersistenceVersionTooNew {
            get {
                return ResourceManager.GetString("PersistenceVersionTooNew", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rename complete.
        /// </summary>
        internal static string RenameDeviceStep_Completed {
            get {
                return ResourceManager.GetString("RenameDeviceStep_Completed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rename failed.
        /// </summary>
        internal static string RenameDeviceStep_Error {
            get {
                return ResourceManager.GetString("RenameDeviceStep_Error", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Initializing....
        /// </summary>
        internal static string RenameDeviceStep_Initializing {
            get {
                return ResourceManager.GetString("RenameDeviceStep_Initializing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Renaming device....
        /// </summary>
        internal static string RenameDeviceStep_RenamingDevice {
            get {
                return ResourceManager.GetString("RenameDeviceStep_RenamingDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rename process did not respond..
        /// </summary>
        internal static string RenameDeviceStep_TimedOut {
            get {
                return ResourceManager.GetString("RenameDeviceStep_TimedOut", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset complete.
        /// </summary>
        internal static string ResetDeviceStep_Completed {
            get {
                return ResourceManager.GetString("ResetDeviceStep_Completed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset failed.
        /// </summary>
        internal static string ResetDeviceStep_Error {
            get {
                return ResourceManager.GetString("ResetDeviceStep_Error", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Initializing....
        /// </summary>
        internal static string ResetDeviceStep_Initializing {
            get {
                return ResourceManager.GetString("ResetDeviceStep_Initializing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resetting device....
        /// </summary>
        internal static string ResetDeviceStep_ResettingDevice {
            get {
                return ResourceManager.GetString("ResetDeviceStep_ResettingDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset process did not respond..
        /// </summary>
        internal static string ResetDeviceStep_TimedOut {
            get {
                return ResourceManager.GetString("ResetDeviceStep_TimedOut", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The device was disconnected during the send..
        /// </summary>
        internal static string SendResult_DeviceDisconnected {
            get {
                return ResourceManager.GetString("SendResult_DeviceDisconnected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The data set store was saved by a newer version of the Toolset and cannot be read..
        /// </summary>
        internal static string StoreFileVersionTooNew {
            get {
                return ResourceManager.GetString("StoreFileVersionTooNew", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unable to load the PC private data set..
        /// </summary>
        internal static string UnableToLoadPCPrivateDataSet {
            get {
                return ResourceManager.GetString("UnableToLoadPCPrivateDataSet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Update complete.
        /// </summary>
        internal static string UpdateNetworkAddressStep_Completed {
            get {
                return ResourceManager.GetString("UpdateNetworkAddressStep_Completed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Update failed.
        /// </summary>
        internal static string UpdateNetworkAddressStep_Error {
            get {
                return ResourceManager.GetString("UpdateNetworkAddressStep_Error", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Initializing....
        /// </summary>
        internal static string UpdateNetworkAddressStep_Initializing {
            get {
                return ResourceManager.GetString("UpdateNetworkAddressStep_Initializing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Update process did not respond..
        /// </summary>
        internal static string UpdateNetworkAddressStep_TimedOut {
            get {
                return ResourceManager.GetString("UpdateNetworkAddressStep_TimedOut", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Updating network address....
        /// </summary>
        internal static string UpdateNetworkAddressStep_UpdatingNetworkAddress {
            get {
                return ResourceManager.GetString("UpdateNetworkAddressStep_UpdatingNetworkAddress", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to A file with that name already exists..
        /// </summary>
        public static string FileAlreadyExists {
            get {
                return ResourceManager.GetString("FileAlreadyExists", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This package needs Toolset version {0} or later..
        /// </summary>
        public static string ImportFile_IncompatibleToolsetVersion {
            get {
                return ResourceManager.GetString("ImportFile_IncompatibleToolsetVersion", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rename Setup.
        /// </summary>
        public static string RenameSetupWindow_Title {
            get {
                return ResourceManager.GetString("RenameSetupWindow_Title", resourceCulture);
            }
        }
    }
}

namespace DordaVio.Toolset.Shell.GlobalSettings.Telemetry
{
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class TelemetryResources
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal TelemetryResources()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("DordaVio.Toolset.Shell.GlobalSettings.Telemetry.TelemetryResources", typeof(TelemetryResources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string Error_ConnectionToSelfNotAllowed
        {
            get { return ResourceManager.GetString("Error_ConnectionToSelfNotAllowed", resourceCulture); }
        }

        internal static string Error_EmptyPhoneNumber
        {
            get { return ResourceManager.GetString("Error_EmptyPhoneNumber", resourceCulture); }
        }

        internal static string Error_EmptySourceName
        {
            get { return ResourceManager.GetString("Error_EmptySourceName", resourceCulture); }
        }

        internal static string Error_HostNameTooLong
        {
            get { return ResourceManager.GetString("Error_HostNameTooLong", resourceCulture); }
        }

        internal static string Error_IdenticalToolsetAndDataAnalysisPorts
        {
            get { return ResourceManager.GetString("Error_IdenticalToolsetAndDataAnalysisPorts", resourceCulture); }
        }

        internal static string Error_InvalidBaudRate
        {
            get { return ResourceManager.GetString("Error_InvalidBaudRate", resourceCulture); }
        }

        internal static string Error_InvalidLoggingUpdateInterval
        {
            get { return ResourceManager.GetString("Error_InvalidLoggingUpdateInterval", resourceCulture); }
        }

        internal static string Error_InvalidNameOrIPAddress
        {
            get { return ResourceManager.GetString("Error_InvalidNameOrIPAddress", resourceCulture); }
        }

        internal static string Error_InvalidNetworkPort
        {
            get { return ResourceManager.GetString("Error_InvalidNetworkPort", resourceCulture); }
        }

        internal static string Error_InvalidPhoneNumber
        {
            get { return ResourceManager.GetString("Error_InvalidPhoneNumber", resourceCulture); }
        }

        internal static string Error_MultipleSourcesHaveSameName
        {
            get { return ResourceManager.GetString("Error_MultipleSourcesHaveSameName", resourceCulture); }
        }

        internal static string Error_MultipleSourcesUsingSameInput
        {
            get { return ResourceManager.GetString("Error_MultipleSourcesUsingSameInput", resourceCulture); }
        }

        internal static string Error_NoNetworkLocationSet
        {
            get { return ResourceManager.GetString("Error_NoNetworkLocationSet", resourceCulture); }
        }

        internal static string Error_NoSerialPortSet
        {
            get { return ResourceManager.GetString("Error_NoSerialPortSet", resourceCulture); }
        }

        internal static string Error_RadioNameTooLong
        {
            get { return ResourceManager.GetString("Error_RadioNameTooLong", resourceCulture); }
        }

        internal static string Error_RedialTimeoutBelowMinimum
        {
            get { return ResourceManager.GetString("Error_RedialTimeoutBelowMinimum", resourceCulture); }
        }

        internal static string Error_TelemetrySettingsDisplayName
        {
            get { return ResourceManager.GetString("Error_TelemetrySettingsDisplayName", resourceCulture); }
        }

        internal static string Label_LocalPort
        {
            get { return ResourceManager.GetString("Label_LocalPort", resourceCulture); }
        }

        internal static string Label_RemotePort
        {
            get { return ResourceManager.GetString("Label_RemotePort", resourceCulture); }
        }

        internal static string Warning_SerialPortUnavailable
        {
            get { return ResourceManager.GetString("Warning_SerialPortUnavailable", resourceCulture); }
        }
    }
}

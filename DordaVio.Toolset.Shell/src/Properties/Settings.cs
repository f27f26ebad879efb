namespace DordaVio.Toolset.Shell.Properties
{
    /// <summary>
    /// The settings of the Toolset program: user settings (saved per user and carried to a new build by
    /// <c>Upgrade</c>) and application settings (read only, from the program's config file); app.config holds the
    /// same defaults.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired
        {
            get
            {
                return ((bool)(this["UpgradeRequired"]));
            }
            set
            {
                this["UpgradeRequired"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastRunMajorVersion
        {
            get
            {
                return ((int)(this["LastRunMajorVersion"]));
            }
            set
            {
                this["LastRunMajorVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastRunMinorVersion
        {
            get
            {
                return ((int)(this["LastRunMinorVersion"]));
            }
            set
            {
                this["LastRunMinorVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HaveSavedWindowLocation
        {
            get
            {
                return ((bool)(this["HaveSavedWindowLocation"]));
            }
            set
            {
                this["HaveSavedWindowLocation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0,0")]
        public global::System.Windows.Point WindowLocation
        {
            get
            {
                return ((global::System.Windows.Point)(this["WindowLocation"]));
            }
            set
            {
                this["WindowLocation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1280,800")]
        public global::System.Windows.Size WindowSize
        {
            get
            {
                return ((global::System.Windows.Size)(this["WindowSize"]));
            }
            set
            {
                this["WindowSize"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public global::System.Windows.WindowState WindowState
        {
            get
            {
                return ((global::System.Windows.WindowState)(this["WindowState"]));
            }
            set
            {
                this["WindowState"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ShellTabIndex
        {
            get
            {
                return ((int)(this["ShellTabIndex"]));
            }
            set
            {
                this["ShellTabIndex"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowMigrateSettingsAvailable
        {
            get
            {
                return ((bool)(this["ShowMigrateSettingsAvailable"]));
            }
            set
            {
                this["ShowMigrateSettingsAvailable"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Category")]
        public global::DordaVio.Toolset.Shell.Devices.DeviceOrdering DeviceGrouping
        {
            get
            {
                return ((global::DordaVio.Toolset.Shell.Devices.DeviceOrdering)(this["DeviceGrouping"]));
            }
            set
            {
                this["DeviceGrouping"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Name")]
        public global::DordaVio.Toolset.Shell.Devices.DeviceOrdering DeviceSorting
        {
            get
            {
                return ((global::DordaVio.Toolset.Shell.Devices.DeviceOrdering)(this["DeviceSorting"]));
            }
            set
            {
                this["DeviceSorting"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Ascending")]
        public global::DordaVio.Toolset.Shell.Devices.SortDirection DeviceOrderingDirection
        {
            get
            {
                return ((global::DordaVio.Toolset.Shell.Devices.SortDirection)(this["DeviceOrderingDirection"]));
            }
            set
            {
                this["DeviceOrderingDirection"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01T00:00:00")]
        public global::System.DateTime FirmwareUpdatePromptDismissalTime
        {
            get
            {
                return ((global::System.DateTime)(this["FirmwareUpdatePromptDismissalTime"]));
            }
            set
            {
                this["FirmwareUpdatePromptDismissalTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ForceUpdateFirmware
        {
            get
            {
                return ((bool)(this["ForceUpdateFirmware"]));
            }
            set
            {
                this["ForceUpdateFirmware"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01T00:00:00")]
        public global::System.DateTime SetupUpdatePromptDismissalTime
        {
            get
            {
                return ((global::System.DateTime)(this["SetupUpdatePromptDismissalTime"]));
            }
            set
            {
                this["SetupUpdatePromptDismissalTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("None")]
        public global::DordaVio.Toolset.Shell.Setup.SetupGrouping SetupGrouping
        {
            get
            {
                return ((global::DordaVio.Toolset.Shell.Setup.SetupGrouping)(this["SetupGrouping"]));
            }
            set
            {
                this["SetupGrouping"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection SetupGroupingCollapsedGroups
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["SetupGroupingCollapsedGroups"]));
            }
            set
            {
                this["SetupGroupingCollapsedGroups"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Ascending")]
        public global::DordaVio.Toolset.Shell.Devices.SortDirection SetupSortDirection
        {
            get
            {
                return ((global::DordaVio.Toolset.Shell.Devices.SortDirection)(this["SetupSortDirection"]));
            }
            set
            {
                this["SetupSortDirection"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection LastOpenedSetups
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["LastOpenedSetups"]));
            }
            set
            {
                this["LastOpenedSetups"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection LastSelectedSetups
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["LastSelectedSetups"]));
            }
            set
            {
                this["LastSelectedSetups"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection SelectedSetupsColumns
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["SelectedSetupsColumns"]));
            }
            set
            {
                this["SelectedSetupsColumns"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PrioritizeFavorites
        {
            get
            {
                return ((bool)(this["PrioritizeFavorites"]));
            }
            set
            {
                this["PrioritizeFavorites"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowVersionControl
        {
            get
            {
                return ((bool)(this["ShowVersionControl"]));
            }
            set
            {
                this["ShowVersionControl"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsErrorAndResourcePanelDocked
        {
            get
            {
                return ((bool)(this["IsErrorAndResourcePanelDocked"]));
            }
            set
            {
                this["IsErrorAndResourcePanelDocked"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ErrorsGroupExpanded
        {
            get
            {
                return ((bool)(this["ErrorsGroupExpanded"]));
            }
            set
            {
                this["ErrorsGroupExpanded"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WarningsGroupExpanded
        {
            get
            {
                return ((bool)(this["WarningsGroupExpanded"]));
            }
            set
            {
                this["WarningsGroupExpanded"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool InfosGroupExpanded
        {
            get
            {
                return ((bool)(this["InfosGroupExpanded"]));
            }
            set
            {
                this["InfosGroupExpanded"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChangelogClipboardOptionVersion
        {
            get
            {
                return ((bool)(this["ChangelogClipboardOptionVersion"]));
            }
            set
            {
                this["ChangelogClipboardOptionVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChangelogClipboardOptionTitle
        {
            get
            {
                return ((bool)(this["ChangelogClipboardOptionTitle"]));
            }
            set
            {
                this["ChangelogClipboardOptionTitle"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChangelogClipboardOptionText
        {
            get
            {
                return ((bool)(this["ChangelogClipboardOptionText"]));
            }
            set
            {
                this["ChangelogClipboardOptionText"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ChangelogClipboardOptionPrivateText
        {
            get
            {
                return ((bool)(this["ChangelogClipboardOptionPrivateText"]));
            }
            set
            {
                this["ChangelogClipboardOptionPrivateText"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChangelogClipboardOptionLastModified
        {
            get
            {
                return ((bool)(this["ChangelogClipboardOptionLastModified"]));
            }
            set
            {
                this["ChangelogClipboardOptionLastModified"] = value;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsCustomerToolset
        {
            get
            {
                return ((bool)(this["IsCustomerToolset"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ClearMetadataCacheOnStartup
        {
            get
            {
                return ((bool)(this["ClearMetadataCacheOnStartup"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowAutomation
        {
            get
            {
                return ((bool)(this["AllowAutomation"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowCheckToFindMajorVersions
        {
            get
            {
                return ((bool)(this["AllowCheckToFindMajorVersions"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AllowSetupUpdates
        {
            get
            {
                return ((bool)(this["AllowSetupUpdates"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HasFixedDeviceCategories
        {
            get
            {
                return ((bool)(this["HasFixedDeviceCategories"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowDiagnosticSettings
        {
            get
            {
                return ((bool)(this["ShowDiagnosticSettings"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CheckForUpdatesOnStartup
        {
            get
            {
                return ((bool)(this["CheckForUpdatesOnStartup"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckForApplicationUpdates
        {
            get
            {
                return ((bool)(this["CheckForApplicationUpdates"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckForDeviceUpdates
        {
            get
            {
                return ((bool)(this["CheckForDeviceUpdates"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int FirmwareUpdatePromptTimeoutDays
        {
            get
            {
                return ((int)(this["FirmwareUpdatePromptTimeoutDays"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int SetupUpdatePromptTimeoutDays
        {
            get
            {
                return ((int)(this["SetupUpdatePromptTimeoutDays"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdatesDownloadRoot
        {
            get
            {
                return ((string)(this["UpdatesDownloadRoot"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdatesManufacturer
        {
            get
            {
                return ((string)(this["UpdatesManufacturer"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("your support representative")]
        public string SupportRepresentative
        {
            get
            {
                return ((string)(this["SupportRepresentative"]));
            }
        }
    }
}

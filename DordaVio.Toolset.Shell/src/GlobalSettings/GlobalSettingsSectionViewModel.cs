using System;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Telemetry;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.ViewModels;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Shell.GlobalSettings.Offload;
using DordaVio.Toolset.Shell.GlobalSettings.Telemetry;
using DordaVio.Toolset.Shell.GlobalSettings.Connection;
using DordaVio.Toolset.Shell.GlobalSettings.Setup;
using DordaVio.Toolset.Shell.GlobalSettings.Network;
using DordaVio.Toolset.Shell.GlobalSettings.About;
using System.Collections.ObjectModel;
using DordaVio.Toolset.Shell.Setup;
using System.ComponentModel;
using Xceed.Wpf.Toolkit;
using System.Windows;
using DordaVio.Toolset.Shell.Properties;
using System.Windows.Data;
using DordaVio.Toolset.Shell.GlobalSettings.Diagnostics;
using System.Linq;
using DordaVio;

namespace DordaVio.Toolset.Shell.GlobalSettings
{
    /// <summary>
    /// Hosts the global settings pages as one tab. It builds the pages lazily and intercepts main
    /// window closing and session ending so that unapplied changes can be saved or discarded.
    /// </summary>
    public class GlobalSettingsSectionViewModel : DisposableNotifyPropertyChangedBase
    {
        private readonly EthernetService m_ethernetService;
        private readonly OffloadOptions m_offloadOptions;
        private readonly OutingProperties m_outingProperties;
        private readonly TelemetryOptions m_telemetryOptions;
        private readonly DiagnosticOptions m_diagnosticOptions;
        private readonly Action m_showMigrateSettingsWindow;
        private readonly ConnectionOptions m_connectionOptions;
        private readonly SetupOptions m_setupOptions;
        private readonly MetadataOptions m_metadataOptions;

        private UpgradeSettingsViewModel m_upgradeSettings;
        private bool m_isSelected;
        private bool m_appClosing;
        private bool m_updatesAvailable;
        private readonly ICollectionView m_settingsView;
        private MessageBoxResult m_previousApplySettingsResult = MessageBoxResult.None;

        /// <summary>
        /// Create a new instance of the GlobalSettingsSectionViewModel class.
        /// </summary>
        /// <param name="ethernetService">The ethernet service.</param>
        /// <param name="offloadOptions">The offload options to use.</param>
        /// <param name="outingProperties">The outing properties to use.</param>
        /// <param name="telemetryOptions">The telemetry options to use.</param>
        /// <param name="diagnosticOptions">The diagnostic options to use.</param>
        /// <param name="setupSection">Information about the setup section.</param>
        /// <param name="applicationUpdatesService">The service used to determine if application updates are available.</param>
        /// <param name="deviceUpdatesService">The service used to determine if device updates are available.</param>
        /// <param name="connectionOptions">The connection options to use.</param>
        /// <param name="setupOptions">The setup options to use.</param>
        /// <param name="metadataOptions">The metadata options to use.</param>
        /// <param name="showMigrateSettingsWindow">The callback to execute to show the migrate settings window.</param>
        public GlobalSettingsSectionViewModel(
            EthernetService ethernetService,
            OffloadOptions offloadOptions,
            OutingProperties outingProperties,
            TelemetryOptions telemetryOptions,
            DiagnosticOptions diagnosticOptions,
            SetupSectionViewModel setupSection,
            ApplicationUpdatesService applicationUpdatesService,
            DeviceUpdatesService deviceUpdatesService,
            ConnectionOptions connectionOptions,
            SetupOptions setupOptions,
            MetadataOptions metadataOptions,
            Action showMigrateSettingsWindow)
        {
            // Validate parameters.
            if (ethernetService == null)
            {
                throw new System.ArgumentNullException("ethernetService");
            }
            if (offloadOptions == null)
            {
                throw new System.ArgumentNullException("offloadOptions");
            }
            if (outingProperties == null)
            {
                throw new System.ArgumentNullException("outingProperties");
            }
            if (telemetryOptions == null)
            {
                throw new System.ArgumentNullException("telemetryOptions");
            }
            if (diagnosticOptions == null)
            {
                throw new System.ArgumentNullException("diagnosticOptions");
            }
            if (showMigrateSettingsWindow == null)
            {
                throw new System.ArgumentNullException("showMigrateSettingsWindow");
            }
            if (setupSection == null)
            {
                throw new System.ArgumentNullException("setupSection");
            }
            if (applicationUpdatesService == null)
            {
                throw new System.ArgumentNullException("applicationUpdatesService");
            }
            if (deviceUpdatesService == null)
            {
                throw new System.ArgumentNullException("deviceUpdatesService");
            }
            if (connectionOptions == null)
            {
                throw new System.ArgumentNullException("connectionOptions");
            }
            if (setupOptions == null)
            {
                throw new System.ArgumentNullException("setupOptions");
            }
            if (metadataOptions == null)
            {
                throw new System.ArgumentNullException("metadataOptions");
            }

            // Assign member variables.
            m_ethernetService = ethernetService;
            m_offloadOptions = offloadOptions;
            m_outingProperties = outingProperties;
            m_telemetryOptions = telemetryOptions;
            m_diagnosticOptions = diagnosticOptions;
            m_showMigrateSettingsWindow = showMigrateSettingsWindow;
            m_connectionOptions = connectionOptions;
            m_setupOptions = setupOptions;
            m_metadataOptions = metadataOptions;

            // Create view models.
            this.SettingsViewModels = new ObservableCollection<SettingsViewModelBase>();
            m_settingsView = CollectionViewSource.GetDefaultView(this.SettingsViewModels);

            // The upgrade page is created once here and kept across page rebuilds, unlike the
            // other pages. It is needed up front because UpdatesAvailable depends on it before the
            // tab is ever selected.
            m_upgradeSettings = new UpgradeSettingsViewModel(m_showMigrateSettingsWindow, applicationUpdatesService, deviceUpdatesService);
            m_upgradeSettings.AppUpdates.AnyUpdatesChanged += m_upgradeSettings_AppUpdates_AnyUpdatesChanged;
            m_upgradeSettings.DeviceUpdates.AnyUpdatesChanged += m_upgradeSettings_DeviceUpdates_AnyUpdatesChanged;

            UpdateUpdatesAvailable();

            // These handlers are attached to application-wide objects and are not removed in
            // Dispose. Application.Current.MainWindow must already exist when this constructor
            // runs.
            Application.Current.MainWindow.Closing +=MainWindow_Closing;
            Application.Current.SessionEnding += CurrentApplication_SessionEnding;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Order matters here. The upgrade page is unhooked and nulled before the cleanup,
                // so the cleanup loop no longer has a reference to dispose it through this field,
                // although it is still in the collection it walks.
                if (this.SettingsViewModels != null)
                {
                    if (m_upgradeSettings != null)
                    {
                        m_upgradeSettings.AppUpdates.AnyUpdatesChanged -= m_upgradeSettings_AppUpdates_AnyUpdatesChanged;
                        m_upgradeSettings.DeviceUpdates.AnyUpdatesChanged -= m_upgradeSettings_DeviceUpdates_AnyUpdatesChanged;

                        m_upgradeSettings = null;
                    }

                    CleanUpSettingsViewModels();
                }
            }
        }

        /// <summary>
        /// Get or set whether this is the selected tab. This determines whether or not the
        /// child view models are created. They are created lazily the first time the tab is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                m_isSelected = value;
                // Pages are built only on the first selection. Later selections reuse them, which
                // keeps unsaved edits while the user switches tabs.
                if (value && !this.SettingsViewModels.Any())
                {
                    CreateSettingsViewModels(false);
                }
            }
        }

        /// <summary>
        /// Create view model entries for each global settings task dialog page.
        /// </summary>
        /// <param name="selectUpgradeSettings">True to select the upgrade settings page; otherwise the first page is selected.</param>
        public void CreateSettingsViewModels(bool selectUpgradeSettings)
        {
            // Rebuilding disposes the existing pages, m_upgradeSettings included if it implements
            // IDisposable, and then adds that same instance back below.
            CleanUpSettingsViewModels();

            // The set of pages shown depends on these flags at the moment of building, so changing
            // a flag takes effect only on the next rebuild.
            if (DiscoveryOptions.UseSubnetDiscovery)
            {
                this.SettingsViewModels.Add(new NetworkSettingsViewModel(m_ethernetService.Discovery));
            }

            this.SettingsViewModels.Add(new OffloadSettingsViewModel(m_offloadOptions, m_outingProperties));
            this.SettingsViewModels.Add(new TelemetrySettingsViewModel(m_telemetryOptions));

            if (Settings.Default.ShowDiagnosticSettings)
            {
                this.SettingsViewModels.Add(new DiagnosticSettingsViewModel(m_diagnosticOptions));
            }

            this.SettingsViewModels.Add(new ConnectionSettingsViewModel(m_connectionOptions));
            this.SettingsViewModels.Add(new SetupSettingsViewModel(m_setupOptions, m_metadataOptions));
            this.SettingsViewModels.Add(m_upgradeSettings);
            this.SettingsViewModels.Add(new AboutSettingsViewModel());

            if (selectUpgradeSettings)
            {
                // This must run after all the Adds. MoveCurrentTo only finds the upgrade page once
                // it is in the collection.
                this.m_settingsView.MoveCurrentTo(this.m_upgradeSettings);
            }
            else
            {
                this.m_settingsView.MoveCurrentToFirst();
            }

            foreach (SettingsViewModelBase settingsViewModel in this.SettingsViewModels)
            {
                // The error handlers are attached after selection and removed in
                // CleanUpSettingsViewModels, so every rebuild stays balanced.
                settingsViewModel.HasErrorsChanged += SettingsViewModel_HasErrorsChanged;
            }
        }

        /// <summary>
        /// Clean up all the settings view models ready for the next time this page is selected.
        /// </summary>
        private void CleanUpSettingsViewModels()
        {
            foreach (SettingsViewModelBase settingsViewModel in this.SettingsViewModels)
            {
                settingsViewModel.HasErrorsChanged -= SettingsViewModel_HasErrorsChanged;
                IDisposable disposableViewModel = settingsViewModel as IDisposable;
                if (disposableViewModel != null)
                {
                    disposableViewModel.Dispose();
                }
            }
            this.SettingsViewModels.Clear();
        }

        private void SettingsViewModel_HasErrorsChanged(object sender, System.EventArgs e)
        {
            this.OnPropertyChanged(s_hasErrorsChangedArgs);
        }

        /// <summary>
        /// Get whether any of the global settings has errors.
        /// </summary>
        public bool HasErrors
        {
            // Before the pages are created this is false, because Any on an empty collection
            // returns false.
            get { return this.SettingsViewModels.Any(s => s.HasErrors); }
        }

        /// <summary>
        /// Get whether updates are available that are relevant to this view model.
        /// </summary>
        public bool UpdatesAvailable
        {
            get
            {
                return this.m_updatesAvailable;
            }
            private set
            {
                if (this.m_updatesAvailable != value)
                {
                    this.m_updatesAvailable = value;
                    OnPropertyChanged(s_updatesAvailableChangedArgs);
                }
            }
        }

        private void UpdateUpdatesAvailable()
        {
            // Also true when the migrate notification has not yet been dismissed, not only when
            // app or device updates exist.
            this.UpdatesAvailable =
                Settings.Default.ShowMigrateSettingsAvailable ||
                m_upgradeSettings.AppUpdates.AnyUpdates ||
                m_upgradeSettings.DeviceUpdates.AnyUpdates;
        }

        /// <summary>
        /// Get the collection of settings view models.
        /// </summary>
        public ObservableCollection<SettingsViewModelBase> SettingsViewModels { get; private set; }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!ApplyGlobalSettingsChanges())
            {
                e.Cancel = true;
            }
        }

        private void CurrentApplication_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            if (!ApplyGlobalSettingsChanges())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handler invoked when available device updates changes.
        /// </summary>
        private void m_upgradeSettings_DeviceUpdates_AnyUpdatesChanged(object sender, System.EventArgs e)
        {
            UpdateUpdatesAvailable();
        }

        /// <summary>
        /// Handler invoked when available application updates changes.
        /// </summary>
        private void m_upgradeSettings_AppUpdates_AnyUpdatesChanged(object sender, System.EventArgs e)
        {
            UpdateUpdatesAvailable();
        }

        /// <summary>
        /// Returns true when closing may go ahead. The m_appClosing guard makes a re-entrant call,
        /// for example a session ending while the prompt is still open, return false and so cancel
        /// that close. Only pages that have unsaved changes and can apply count, so a page with
        /// errors never triggers the prompt.
        /// </summary>
        private bool ApplyGlobalSettingsChanges()
        {
            bool okToQuit = false;

            // Has the flag to indicate this method is executing already been set or not? If not,
            // set it - this flag is cleared at the end.
            if (!m_appClosing)
            {
                m_appClosing = true;

                // Are there any changes that haven't been applied? If so
                // ask the user whether or not to do so before closing the app.
                if (this.SettingsViewModels.Any(s => s.HasUnsavedChanges && s.CanApply))
                {
                    // The prompt is owned by the main window and blocks it until the user answers.
                    MessageBoxResult result = Xceed.Wpf.Toolkit.MessageBox.Show(
                        Application.Current.MainWindow,
                        Resources.SaveSettingsQueryMessage,
                        GlobalSettingsResources.GlobalSettingsDisplayName,
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    // Test for the none result - this is returned if the app is shutting
                    // down due to the user logging off rather than exiting the app. In these
                    // instances the app may only prompt the user once per cancellable setting.
                    if (result == MessageBoxResult.None)
                    {
                        // A None result is replaced by the last stored answer. On the first prompt
                        // that answer defaults to None, which allows the shutdown.
                        result = m_previousApplySettingsResult;
                    }

                    switch (result)
                    {
                        case MessageBoxResult.Yes:
                            // Apply any changes to the global settings.
                            foreach (SettingsViewModelBase settingsViewModel in
                                this.SettingsViewModels)
                            {
                                if (settingsViewModel.HasUnsavedChanges && settingsViewModel.CanApply)
                                {
                                    // Apply is called only on pages that are dirty and valid.
                                    // Pages that cannot apply silently lose their edits.
                                    settingsViewModel.Apply();
                                }
                            }
                            okToQuit = true;
                            break;
                        case MessageBoxResult.No:
                            okToQuit = true;
                            break;
                        case MessageBoxResult.Cancel:
                            okToQuit = false;
                            break;
                        case MessageBoxResult.None:
                            okToQuit = true;
                            break;
                        default:
                            // An unexpected value was retrieved, throw an exception.
                            throw new UnexpectedEnumValueException("result", (int)result, typeof(MessageBoxResult));
                    }

                    // Store the previous result in case we need to use it again,
                    // this will occur when the app is shutting down.
                    m_previousApplySettingsResult = result;
                }
                else
                {
                    // There are no changes that can be applied.
                    okToQuit = true;
                }

                // Clear the flag again.
                m_appClosing = false;
            }

            return okToQuit;
        }

        private static readonly PropertyChangedEventArgs s_hasErrorsChangedArgs =
            new PropertyChangedEventArgs("HasErrors");
        private static readonly PropertyChangedEventArgs s_updatesAvailableChangedArgs =
            new PropertyChangedEventArgs("UpdatesAvailable");
    }
}

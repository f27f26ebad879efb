using System;
using System.Windows;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.ViewModels;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.Views;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    /// <summary>
    /// The upgrade page of the settings: the application and device updates on offer, a check for new ones, and the
    /// migration of the settings of an earlier version. It has nothing to apply; its settings cannot be edited while
    /// an update downloads or installs.
    /// </summary>
    public sealed class UpgradeSettingsViewModel : SettingsViewModelBase, IDisposable
    {
        private readonly Action m_showMigrateSettingsWindow;

        public UpgradeSettingsViewModel(Action showMigrateSettingsWindow, ApplicationUpdatesService applicationUpdatesService, DeviceUpdatesService deviceUpdatesService)
            : base(UpgradeResources.UpgradeSettingsDisplayName)
        {
            m_showMigrateSettingsWindow = showMigrateSettingsWindow ?? throw new ArgumentNullException(nameof(showMigrateSettingsWindow));
            if (applicationUpdatesService == null)
            {
                throw new ArgumentNullException(nameof(applicationUpdatesService));
            }

            if (deviceUpdatesService == null)
            {
                throw new ArgumentNullException(nameof(deviceUpdatesService));
            }

            AppUpdates = new ApplicationUpdatesServiceViewModel(applicationUpdatesService);
            DeviceUpdates = new DeviceUpdatesServiceViewModel(deviceUpdatesService, this);
            applicationUpdatesService.StateChanged += Service_StateChanged;
            deviceUpdatesService.StateChanged += Service_StateChanged;

            CheckForUpdatesCommand = new ParameterlessCommand(OnCheckForUpdates);
            MigrateSettingsCommand = new ParameterlessCommand(OnMigrateSettings);
        }

        public ApplicationUpdatesServiceViewModel AppUpdates { get; }

        public DeviceUpdatesServiceViewModel DeviceUpdates { get; }

        /// <summary>
        /// Gets whether the settings of an earlier version are still on offer for migration.
        /// </summary>
        public bool ShowMigrateSettingsAvailable => Settings.Default.ShowMigrateSettingsAvailable;

        /// <summary>
        /// Gets whether the user may change what is selected: not while an update is downloaded or installed.
        /// </summary>
        public bool CanEditSettings
        {
            get
            {
                ApplicationUpdateState appState = AppUpdates.Service.State;
                DeviceUpdateState deviceState = DeviceUpdates.Service.State;
                return deviceState != DeviceUpdateState.StartingDownload && deviceState != DeviceUpdateState.Downloading
                       && (appState == ApplicationUpdateState.Idle || appState == ApplicationUpdateState.Checking || appState == ApplicationUpdateState.Checked);
            }
        }

        public ParameterlessCommand CheckForUpdatesCommand { get; }

        public ParameterlessCommand MigrateSettingsCommand { get; }

        protected override FrameworkElement CreateSettingsView()
        {
            return new UpgradeSettingsView { DataContext = this };
        }

        public void Dispose()
        {
            AppUpdates.Service.StateChanged -= Service_StateChanged;
            DeviceUpdates.Service.StateChanged -= Service_StateChanged;
            AppUpdates.Dispose();
            DeviceUpdates.Dispose();
        }

        private void OnCheckForUpdates()
        {
            AppUpdates.Service.CheckForUpdates();
            DeviceUpdates.Service.CheckForUpdates();
        }

        private void OnMigrateSettings()
        {
            m_showMigrateSettingsWindow();
            OnPropertyChanged(nameof(ShowMigrateSettingsAvailable));
        }

        private void Service_StateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CanEditSettings));
        }
    }
}

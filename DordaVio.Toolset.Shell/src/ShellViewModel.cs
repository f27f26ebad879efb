namespace DordaVio.Toolset.Shell
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Threading;
    using Devices;
    using Diagnostics;
    using Ethernet;
    using Ethernet.CodeLoading;
    using FileHandling;
    using GlobalSettings;
    using GlobalSettings.Upgrade;
    using Metadata;
    using Offload;
    using DordaVio.Toolset.Offload;
    using PropertyDatabases;
    using RemovableStorage;
    using Setup;
    using Setup.Tags;
    using Setups;
    using Setups.Backup;
    using Setups.Favorite;
    using Telemetry;
    using Telemetry.Service;
    using ViewModels;
    using Watch.ViewModel;

    /// <summary>
    /// Primary Shell view model.
    /// </summary>
    internal class ShellViewModel : DisposableNotifyPropertyChangedBase
    {
        private readonly MetadataCache m_metadataCache;

        private bool m_shellInitialized;

        private const string s_source = "Shell";

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellViewModel"/> class.
        /// </summary>
        /// <param name="metadataCache">The metadata cache.</param>
        /// <param name="channelDatabase">The channel database.</param>
        /// <param name="ethernetService">The ethernet service.</param>
        /// <param name="deviceNameCache">The device name cache.</param>
        /// <param name="commsManager">The communication manager.</param>
        /// <param name="offloadOptions">The offload options.</param>
        /// <param name="outingProperties">The outing properties.</param>
        /// <param name="deviceImageCache">The device image cache.</param>
        /// <param name="telemetryOptions">The telemetry options.</param>
        /// <param name="telemetryService">The telemetry service.</param>
        /// <param name="diagnosticOptions">The diagnostic options.</param>
        /// <param name="offloadSettings">The offload settings.</param>
        /// <param name="codePackageCache">The code package cache.</param>
        /// <param name="deviceCategoryCache">The device category cache.</param>
        /// <param name="dismissedUpdates">The dismissed updates cache.</param>
        /// <param name="applicationUpdatesService">The application updates service.</param>
        /// <param name="deviceUpdatesService">The device updates service.</param>
        /// <param name="connectionOptions">The connection options.</param>
        /// <param name="setupOptions">The setup options.</param>
        /// <param name="favoriteSetups">The object manages user favorite setups.</param>
        /// <param name="tagColorCache">The tag color cache.</param>
        /// <param name="showMigrateSettingsWindow">The action to show the migrate settings window (if any upgrade should be performed).</param>
        public ShellViewModel(
            MetadataCache metadataCache,
            ChannelDatabase channelDatabase,
            EthernetService ethernetService,
            IDeviceNameCache deviceNameCache,
            ICommsManager commsManager,
            OffloadOptions offloadOptions,
            OutingProperties outingProperties,
            DeviceImageCache deviceImageCache,
            TelemetryOptions telemetryOptions,
            TelemetryService telemetryService,
            DiagnosticOptions diagnosticOptions,
            RluOffloadSettings offloadSettings,
            CodePackageCache codePackageCache,
            DeviceCategoryCache deviceCategoryCache,
            IDismissedSetupUpdatesCache dismissedUpdates,
            ApplicationUpdatesService applicationUpdatesService,
            DeviceUpdatesService deviceUpdatesService,
            ConnectionOptions connectionOptions,
            SetupOptions setupOptions,
            IFavoriteSetups favoriteSetups,
            ITagColorCache tagColorCache,
            Action showMigrateSettingsWindow)
        {
            // Every dependency is checked here except deviceImageCache, which is passed on to the
            // Devices page unchecked.
            if (metadataCache == null)
            {
                throw new ArgumentNullException(nameof(metadataCache));
            }

            if (channelDatabase == null)
            {
                throw new ArgumentNullException(nameof(channelDatabase));
            }

            if (ethernetService == null)
            {
                throw new ArgumentNullException(nameof(ethernetService));
            }

            if (deviceNameCache == null)
            {
                throw new ArgumentNullException(nameof(deviceNameCache));
            }

            if (commsManager == null)
            {
                throw new ArgumentNullException(nameof(commsManager));
            }

            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }

            if (outingProperties == null)
            {
                throw new ArgumentNullException(nameof(outingProperties));
            }

            if (telemetryOptions == null)
            {
                throw new ArgumentNullException(nameof(telemetryOptions));
            }

            if (telemetryService == null)
            {
                throw new ArgumentNullException(nameof(telemetryService));
            }

            if (diagnosticOptions == null)
            {
                throw new ArgumentNullException(nameof(diagnosticOptions));
            }

            if (offloadSettings == null)
            {
                throw new ArgumentNullException(nameof(offloadSettings));
            }

            if (codePackageCache == null)
            {
                throw new ArgumentNullException(nameof(codePackageCache));
            }

            if (deviceCategoryCache == null)
            {
                throw new ArgumentNullException(nameof(deviceCategoryCache));
            }

            if (dismissedUpdates == null)
            {
                throw new ArgumentNullException(nameof(dismissedUpdates));
            }

            if (applicationUpdatesService == null)
            {
                throw new ArgumentNullException(nameof(applicationUpdatesService));
            }

            if (deviceUpdatesService == null)
            {
                throw new ArgumentNullException(nameof(deviceUpdatesService));
            }

            if (showMigrateSettingsWindow == null)
            {
                throw new ArgumentNullException(nameof(showMigrateSettingsWindow));
            }

            if (connectionOptions == null)
            {
                throw new ArgumentNullException(nameof(connectionOptions));
            }

            if (setupOptions == null)
            {
                throw new ArgumentNullException(nameof(setupOptions));
            }

            if (favoriteSetups == null)
            {
                throw new ArgumentNullException(nameof(favoriteSetups));
            }

            if (tagColorCache == null)
            {
                throw new ArgumentNullException(nameof(tagColorCache));
            }

            Log.Add(Severity.Debug, s_source, "Initializing");

            m_metadataCache = metadataCache;
            this.CommsManager = commsManager;

            // File errors raised from here on are shown through the styled message box.
            FileExceptionReporting.RegisterMessageBoxUIHandler(new MessageBoxUIHandler(StyledMessageBoxHelper.Instance, CurrentApplicationWrapper.Instance));

            // Important: The creation order of the tabs in the ShellTabControl shouldn't be changed because of problems that may appear.
            // Initialize the Devices tab first, then the Data and finally the Live Channels. The rest of the tabs can be created in any order.
            this.Devices = new DevicesSectionViewModel(
                ethernetService,
                commsManager,
                deviceNameCache,
                deviceImageCache,
                offloadOptions,
                codePackageCache,
                deviceCategoryCache,
                StyledMessageBoxHelper.Instance);

            Log.Add(Severity.Debug, s_source, "Created Device Page");

            this.Offload = new Offload.OffloadSectionViewModel(commsManager, ethernetService, offloadOptions, offloadSettings);

            Log.Add(Severity.Debug, s_source, "Created Offload Page");

            this.Watch = new Watch.ViewModel.WatchSectionViewModel(commsManager, channelDatabase, telemetryService, ethernetService, diagnosticOptions);

            Log.Add(Severity.Debug, s_source, "Created Live Data Page");

            this.Actions = new Actions.ActionsViewModel(commsManager, metadataCache);

            Log.Add(Severity.Debug, s_source, "Created Actions Page");

            // Both backup and restore use the same hidden store, so restore can see what automatic
            // backup writes.
            var backedUpSetupsStore = ApplicationDetails.GetHiddenSubStore("Backed Up Setups");
            var autoSetupBackupFactory = new AutoSetupBackupFactory(backedUpSetupsStore, FileManipulator.Instance);
            var setupRestore = new SetupRestore(SetupSectionViewModel.SetupsDirectory, backedUpSetupsStore, FileManipulator.Instance);

            this.Setup = new SetupSectionViewModel(
                m_metadataCache,
                deviceNameCache,
                commsManager,
                CurrentApplicationWrapper.Instance,
                StyledMessageBoxHelper.Instance,
                autoSetupBackupFactory,
                setupRestore,
                diagnosticOptions,
                dismissedUpdates,
                setupOptions,
                new TagsDialogDisplayer(CurrentApplicationWrapper.Instance),
                favoriteSetups,
                new SetupsColumnOptionsDisplayer(CurrentApplicationWrapper.Instance),
                new ManageSetupVersionsDisplayer(CurrentApplicationWrapper.Instance),
                SetupVersionControl.Instance,
                FileDialogDisplayer.Instance,
                new Setup.Comparison.ViewModels.SetupComparisonDialogDisplayer(CurrentApplicationWrapper.Instance, StyledMessageBoxHelper.Instance),
                new ChangelogDialogDisplayer(CurrentApplicationWrapper.Instance),
                tagColorCache);

            Log.Add(Severity.Debug, s_source, "Created Setup Page");

            // The Channels page is optional, so Channels may stay null; Dispose checks for that.
            if (Shell.Channels.ChannelsViewModel.ShowChannels)
            {
                this.Channels = new Channels.ChannelsViewModel(channelDatabase, diagnosticOptions);

                Log.Add(Severity.Debug, s_source, "Created Channels Page");
            }

            // The settings page gets the already built Setup page, so Setup has to be created
            // first.
            this.GlobalSettings = new GlobalSettings.GlobalSettingsSectionViewModel(
                ethernetService,
                offloadOptions,
                outingProperties,
                telemetryOptions,
                diagnosticOptions,
                this.Setup,
                applicationUpdatesService,
                deviceUpdatesService,
                connectionOptions,
                setupOptions,
                (MetadataOptions)metadataCache.MetadataOptions,
                showMigrateSettingsWindow);

            Log.Add(Severity.Debug, s_source, "Created Settings Page");

            // Deferred to Background priority so the tab index is restored and heavier work starts
            // only after the shell view has been built and shown.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetInitialTabIndex));
        }

        /// <summary>
        /// Overridden by derived classes to perform the actual resource disposal.
        /// </summary>
        /// <param name="disposing">A value to indicate manual or automatic disposal.</param>
        protected override void Dispose(bool disposing)
        {
            // Pages are disposed in the order they were created; Channels is skipped when it was
            // never built.
            if (disposing && !IsDisposed)
            {
                Log.Add(Severity.Debug, s_source, "Stopping UI services");

                Log.Add(Severity.Debug, s_source, "Closing devices");
                this.Devices.Dispose();

                Log.Add(Severity.Debug, s_source, "Closing data");
                this.Offload.Dispose();

                Log.Add(Severity.Debug, s_source, "Closing live data");
                this.Watch.Dispose();

                Log.Add(Severity.Debug, s_source, "Closing actions");
                this.Actions.Dispose();

                Log.Add(Severity.Debug, s_source, "Closing setups");
                this.Setup.Dispose();

                if (this.Channels != null)
                {
                    Log.Add(Severity.Debug, s_source, "Closing channels");
                    this.Channels.Dispose();
                }

                Log.Add(Severity.Debug, s_source, "Closing settings");
                this.GlobalSettings.Dispose();

                Log.Add(Severity.Debug, s_source, "Stopped UI services");
            }
        }

        /// <summary>
        /// Gets the communication manager.
        /// </summary>
        /// <value>The communication manager.</value>
        public ICommsManager CommsManager { get; private set; }

        /// <summary>
        /// Gets the devices.
        /// </summary>
        /// <value>The devices.</value>
        public DevicesSectionViewModel Devices { get; private set; }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>The data.</value>
        public Offload.OffloadSectionViewModel Offload { get; private set; }

        /// <summary>
        /// Gets the live data.
        /// </summary>
        /// <value>The live data.</value>
        public Watch.ViewModel.WatchSectionViewModel Watch { get; private set; }

        /// <summary>
        /// Gets the actions.
        /// </summary>
        /// <value>The actions.</value>
        public Actions.ActionsViewModel Actions { get; private set; }

        /// <summary>
        /// Gets the setup.
        /// </summary>
        /// <value>The setup.</value>
        public SetupSectionViewModel Setup { get; private set; }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public Channels.ChannelsViewModel Channels { get; private set; }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>The settings.</value>
        public GlobalSettings.GlobalSettingsSectionViewModel GlobalSettings { get; private set; }

        /// <summary>
        /// Gets or sets the index of the shell tab. (null = no shell)
        /// </summary>
        /// <value>The index of the shell tab.</value>
        public int? ShellTabIndex
        {
            // Until initialization ends the index reads null, so a binding does not select a saved
            // tab before the pages exist.
            get
            {
                if (!m_shellInitialized)
                {
                    return null;
                }

                return Properties.Settings.Default.ShellTabIndex;
            }

            set
            {
                // Writes from the view during construction, and null values, are dropped so the
                // saved tab is not overwritten.
                if (m_shellInitialized
                    && value.HasValue)
                {
                    Properties.Settings.Default.ShellTabIndex = value.Value;
                }
            }
        }

        /// <summary>
        /// Sets the shell view's starting position to the last position when the application was closed.
        /// </summary>
        private void SetInitialTabIndex()
        {
            // The deferred call can arrive after disposal, and then it does nothing.
            if (IsDisposed)
            {
                return;
            }

            Log.Add(Severity.Info, s_source, "Initialization complete");

            m_shellInitialized = true;
            // The view reads ShellTabIndex again and now gets the saved value instead of null.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShellTabIndex)));
            InitializeViewModels();
        }

        /// <summary>
        /// Initializes the view models.
        /// </summary>
        private void InitializeViewModels()
        {
            if (IsDisposed)
            {
                return;
            }

            // Live data and setups start their work only after the first tab has been restored.
            this.Watch.Initialize();
            this.Setup.Initialize();
        }

        /// <summary>
        /// Closes all loaded setups.
        /// </summary>
        /// <returns>True if closing was successful, otherwise false.</returns>
        internal bool AttemptToCloseAllSetups()
        {
            return this.Setup.AttemptToCloseAllSetups();
        }
    }
}

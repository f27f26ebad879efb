/*
 * Runs the desktop shell: it starts logging, offers once per new major.minor version to copy
 * settings from older version folders, then shows the main window and builds the shell view model
 * and everything it depends on. CreateShellViewModel reads each settings store, cache and service
 * from its file in the hidden store and wires them together in dependency order;
 * CleanUpShellViewModel disposes them, comms and the view model first and the plain stores last,
 * and is also called before migrated files are copied over. GetPreviousToolsetVersions and
 * GetMigratableSettings find older version folders and what can be copied from them, and
 * MigrateSetting does the copying. When the metadata cache creates an app domain, a
 * MetadataSpecificApp is created there and branded, and its key is kept so cleanup can dispose
 * that instance through a cross-domain callback.
 */
namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Threading;
    using Qualefen.Chp.Communication;
    using Qualefen.Chp.FirmwareUpdate;
    using Qualefen.UI.Exceptions;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Branding;
    using DordaVio.Toolset.Components;
    using DordaVio.Toolset.Ethernet;
    using DordaVio.Toolset.Ethernet.CodeLoading;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Offload;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.RemovableStorage;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Favorite;
    using DordaVio.Toolset.Shell.GlobalSettings.Upgrade;
    using DordaVio.Toolset.Shell.MigratableSettings;
    using DordaVio.Toolset.Shell.Properties;
    using DordaVio.Toolset.Shell.Setup.Tags;
    using DordaVio.Toolset.Telemetry;
    using DordaVio.Toolset.Telemetry.Service;
    using DordaVio.Toolset.ViewModels;
    using Xceed.Wpf.Toolkit;
    // The persisted name cache of the devices, not the upgrade page's cache of device versions.
    using DeviceNameCache = DordaVio.Toolset.DeviceNameCache;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// File name of the channel database; it names the live database in CreateShellViewModel
        /// and is also the relative name looked for in an older version folder and written to in
        /// the current hidden store during migration.
        /// </summary>
        private static string s_channelsDatabase = "ChannelDatabase" + ChannelDatabase.DefaultFileExtensionWithDot;

        /// <summary>
        /// Taken from DismissedSetupUpdatesCache so that the migration items built in
        /// GetMigratableSettings select files with the same extensions the cache itself writes.
        /// </summary>
        private readonly static string s_dismissedMetadataUpdateCacheExtension = DismissedSetupUpdatesCache.DismissedMetadataUpdateCacheExtension;
        private readonly static string s_dismissedModelUpdateCacheExtension = DismissedSetupUpdatesCache.DismissedModelUpdateCacheExtension;

        /// <summary>
        /// Read from the assembly's AssemblyTitleAttribute in OnStartup (empty string when there is
        /// none) and used as the caption of the settings load-error message boxes.
        /// </summary>
        private string m_appTitle;
        private MainWindow m_mainWindow;
        private EthernetService m_ethernetService;
        private MetadataCache m_metadataCache;
        private ShellViewModel m_shellViewModel;
        private ChannelDatabase m_channelDatabase;
        private DeviceNameCache m_deviceNameCache;
        private PCPrivateDataSetCache m_pcPrivateDataSetCache;
        /// <summary>
        /// Keys of the metadata app domains in which a MetadataSpecificApp was actually created;
        /// CreateShellViewModel starts it empty, the app-domain-created handler appends to it, and
        /// CleanUpShellViewModel walks it to dispose each instance and then clears it.
        /// </summary>
        private List<MetadataKey> m_appDomainsInWhichAppsWereCreated;
        private CommsManager m_commsManager;
        private OffloadOptions m_offloadOptions;
        private DeviceImageCache m_deviceImageCache;
        private TelemetryOptions m_telemetryOptions;
        private TelemetryService m_telemetryService;
        private DiagnosticOptions m_diagnosticOptions;
        private RluOffloadSettings m_rluOffloadSettings;
        /// <summary>
        /// The compatibility cache; its constructor is given a callback that raises the local
        /// rebuild flag in CreateShellViewModel.
        /// </summary>
        private FirmwareCompatibilityCache m_metafileCompatibilityCache;
        private FirmwareComponentCache m_firmwareComponentCache;
        private CodePackageCache m_codePackageCache;
        private DeviceCategoryCache m_deviceCategoryCache;
        /// <summary>
        /// Created inside InitialiseMetadataCache rather than next to the other stores, because it
        /// needs the metadata cache; it is handed to the shell view model.
        /// </summary>
        private DismissedSetupUpdatesCache m_dismissedUpdates;
        private ApplicationUpdatesService m_applicationUpdatesService;
        private DeviceUpdatesService m_deviceUpdatesService;
        private ConnectionOptions m_connectionOptions;
        private SetupOptions m_setupOptions;
        private FavoriteSetups m_favoriteSetups;
        private TagColorCache m_tagColorCache;

        // File names used to save/load settings
        private const string s_codePackages = "CodePackages.bin";
        /// <summary>
        /// Each name is resolved through ApplicationDetails.GetHiddenFileLocation for the live
        /// store, and the same name is joined to an older version's hidden folder and to the
        /// current hidden store when building migration items, so renaming one changes both what is
        /// loaded and what is migrated.
        /// </summary>
        private const string s_commsManager = "CommsManager.bin";
        private const string s_compatibility = "Compatibility.bin";
        private const string s_components = "Components.bin";
        private const string s_deviceCategory = "DeviceCategory.bin";
        private const string s_ethernetService = "EthernetService.bin";
        private const string s_offloadOptions = "OffloadOptions.bin";
        private const string s_telemetrySettings = "Telemetry.bin";
        private const string s_diagnosticSettings = "Diagnostics.bin";
        private const string s_applicationUpdatesService = "ApplicationUpdate.bin";
        private const string s_deviceUpdatesService = "DeviceUpdates.bin";

        // Directory names used when migrating settings
        private const string s_libraryDirectory = "Library";
        /// <summary>
        /// Relative names under an older version's root store folder that GetMigratableSettings
        /// looks for; the same relative path is used as the target under the current root store.
        /// </summary>
        private const string s_setupsDirectory = "Setups";
        private const string s_settingsDirectory = "Settings";
        private const string s_watchPageFile = "watch.xml";
        private const string s_capabilitiesTokenDirectory = "CapabilitiesTokenCache";

        // Extensions used when migrating settings
        private const string s_libraryExtension = "tlf";
        /// <summary>
        /// Extension used to filter which files of the Setups folders belong to the setups
        /// migration group; the information directory after it lives under the hidden store, not
        /// the root store.
        /// </summary>
        private const string s_setupExtension = "toolset";
        private const string s_setupsInformationDirectory = "Setup Information";

        // File names used to save/load settings
        private const string s_connectionOptions = "ConnectionOptions.bin";
        private const string s_setupOptions = "SetupOptions.bin";
        /// <summary>
        /// Within this class this file name appears only in migration; no store is loaded from it
        /// here.
        /// </summary>
        private const string s_metadataOptions = "MetadataOptions.bin";
        private const string s_favoriteSetups = "FavoriteSetups.bin";
        private const string s_tagColorCache = "TagColors.bin";

        /// <summary>
        /// Created in the constructor before logging starts and disposed in OnExit only after
        /// Log.End, so every message from start-up to shutdown has a writer.
        /// </summary>
        private XmlLogWriter m_logWriter;
        /// <summary>
        /// Path of an imported setup still waiting to be opened; CheckForToolsetFile sets it and
        /// bases its return value on it, and each caller opens the setup and then sets it back to
        /// null so the same setup is not opened again on the next call.
        /// </summary>
        private string m_setupToOpenFilePath;

        private const string s_source = "Application";
        /// <summary>
        /// Written into the ShellTabIndex user setting whenever a package arrives on the command
        /// line.
        /// </summary>
        private const int s_setupTabIndex = 4;

        /// <summary>
        /// The archive prefix is the full application title and version joined by a space,
        /// formatted with the invariant culture so the prefix does not change with the user's
        /// regional settings.
        /// </summary>
        public App()
        {
            var archivePrefix = string.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationDetails.FullApplicationTitle, ApplicationDetails.Version);
            // The writer exists before Log.Start, so the first messages, including the start
            // message below, already have somewhere to go.
            m_logWriter = XmlLogWriterFactory.Create(ApplicationDetails.RootStoreName, archivePrefix, true);

            Log.Start();
            Log.Add(Severity.Info, s_source, "Application started.");

            InitializeComponent();

            // These handlers only log; the dispatcher handler leaves e.Handled false, so WPF's
            // normal handling of the exception still takes place after it has been written to the
            // log.
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Brings the existing main window forward and, when the given command line names a
        /// package, imports it and opens the resulting setup; before any window exists it does
        /// nothing, so a package passed this early is ignored.
        /// </summary>
        internal void Activate(IEnumerable<string> commandLine)
        {
            if (MainWindow != null)
            {
                MainWindow.Activate();

                // CheckForToolsetFile needs m_shellViewModel, which exists once OnStartup has run
                // CreateShellViewModel and so is in place whenever MainWindow is set.
                if (this.CheckForToolsetFile(commandLine))
                {
                    m_shellViewModel.Setup.OpenSetup(m_setupToOpenFilePath, false);
                    m_setupToOpenFilePath = null;
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // WPF otherwise formats bound values with en-US regardless of the machine culture;
            // overriding the default Language of every FrameworkElement makes bindings use the
            // current culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // Null-conditional access plus the fallback make the title an empty string when the
            // assembly carries no title attribute.
            m_appTitle = executingAssembly.GetCustomAttributes(false).OfType<AssemblyTitleAttribute>().FirstOrDefault()?.Title ?? string.Empty;
            AssemblyName executingAssemblyName = executingAssembly.GetName();

            Log.Add(Severity.Info, s_source, "Starting {0} {1} ({2})", m_appTitle, executingAssemblyName.Version, RuntimeInformation.ProcessArchitecture);

            if (RenderModeManager.WindowRenderModeForThisSession == RenderMode.Default)
            {
                Log.Add(Severity.Info, s_source, "Using hardware accelerated rendering");
            }
            else
            {
                Log.Add(Severity.Info, s_source, "Disabling hardware accelerated rendering");
            }

            LicenseHelper.LoadProducts();

            // Determine whether this is the first time the toolset has been run
            var settings = DordaVio.Toolset.Shell.Properties.Settings.Default;
            var settingsLastRunVersion = new Version(settings.LastRunMajorVersion, settings.LastRunMinorVersion);
            var currentVersion = new Version(executingAssemblyName.Version.Major, executingAssemblyName.Version.Minor);
            if (currentVersion != settingsLastRunVersion)
            {
                Log.Add(Severity.Info, s_source, "Toolset {0} being run for the first time", currentVersion);

                // The new version is saved before any prompt, so the prompt is shown once per new
                // version even if the user closes it or chooses to migrate later.
                settings.LastRunMajorVersion = currentVersion.Major;
                settings.LastRunMinorVersion = currentVersion.Minor;
                settings.Save();

                // Prompt user to migrate old settings if they're running a newer version
                if (currentVersion > settingsLastRunVersion && GetPreviousToolsetVersions().Any())
                {
                    Log.Add(Severity.Info, s_source, "Prompting user to migrate settings");

                    // With the default OnLastWindowClose mode, closing the prompt, which is then
                    // the only window, would shut the application down; explicit shutdown keeps it
                    // alive until the mode is restored after the dialog.
                    this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    // The prompt gets ShowMigrateWindow as its callback; at this point
                    // m_mainWindow is still null, so the migrate window has no owner and the
                    // cleanup inside ShowMigrateWindow finds no services to dispose.
                    var viewModel = new MigrateSettingsPromptWindowViewModel(ShowMigrateWindow);
                    var migrateWindow = new MigrateSettingsPromptWindow { DataContext = viewModel };
                    migrateWindow.ShowDialog();

                    this.ShutdownMode = ShutdownMode.OnLastWindowClose;
                }
            }

            // Load the application wide resources first
            Log.Add(Severity.Debug, s_source, "Load UI");
            // Resources and then branding are loaded before MainWindow is constructed, so lookups
            // the window makes while it is built already find them.
            ResourcesLoader.LoadResources();

            // Now we must load the branding stuff
            Log.Add(Severity.Debug, s_source, "Initialize branding");
            BrandingLoader.LoadBranding();

            // The first Window created becomes Application.MainWindow, which CreateShellViewModel
            // uses as the owner of its load-error message boxes and which Activate and the
            // app-domain handler check for null.
            m_mainWindow = new MainWindow();

            Log.Add(Severity.Debug, s_source, "Showing UI");
            m_mainWindow.Show();
            Log.Add(Severity.Debug, s_source, "UI visible");
            Log.Add(Severity.Debug, s_source, $"UI window state: {m_mainWindow.WindowState}");

            // Needs the shown main window, because it sets the window's DataContext and may show
            // error boxes over it.
            CreateShellViewModel();
            // A class handler covers every TextBox in the application, including ones created
            // later, and is registered only once here, not on each view model rebuild.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler((sender, args) =>
            {
                // Select the whole text in any text box when the user clicks inside it. This provides easier text replacement by user.
                TextBox textBox = (TextBox)sender;
                textBox.SelectAll();
            }));

            // Runs after CreateShellViewModel because CheckForToolsetFile imports through
            // m_shellViewModel.Setup; a package that is treated as public is imported but not
            // opened.
            if (this.CheckForToolsetFile(e.Args))
            {
                m_shellViewModel.Setup.OpenSetup(m_setupToOpenFilePath, false);
                m_setupToOpenFilePath = null;
            }

            SystemInformation.LogSystemInfo();
        }

        /// <summary>
        /// Services are torn down while logging is still running, then the component manager is
        /// disposed, and the log writer is disposed last so the final messages are written.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Add(Severity.Debug, s_source, "Closing Application");

            CleanUpShellViewModel();

            ComponentManager.Instance?.Dispose();

            Log.Add(Severity.Info, s_source, "Application closed");
            Log.End();

            if (m_logWriter != null)
            {
                m_logWriter.Dispose();
                m_logWriter = null;
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Runs inside each metadata app domain through DoCallback, where
        /// MetadataSpecificApp.Current refers to that domain's instance; the null check skips a
        /// domain that has no current instance.
        /// </summary>
        private static void DisposeOfMetadataSpecificApp()
        {
            // Unlike CreateInstance, the callback is executed in the same app domain as the current thread.
            // This means the MetadataSpecificApp will always have been created straight before this is called.
            if (MetadataSpecificApp.Current != null)
            {
                MetadataSpecificApp.Current.Dispose();
            }
        }

        /// <summary>
        /// Shows the list of migratable settings from all older versions and returns the user's
        /// choice; only for Migrate are files copied, and all stores are disposed first, before
        /// their backing files are overwritten.
        /// </summary>
        private MigratableSettingsOptions ShowMigrateWindow()
        {
            Log.Add(Severity.Debug, s_source, "Showing migrating settings window");
            var viewModel = new MigrateSettingsWindowViewModel(GetPreviousToolsetVersions());
            var migrateWindow = new MigrateSettingsWindow { Owner = m_mainWindow, DataContext = viewModel };
            migrateWindow.ShowDialog();

            MigratableSettingsOptions migratedOption = viewModel.MigrateOption;
            switch (migratedOption)
            {
                case MigratableSettingsOptions.Migrate:
                    Log.Add(Severity.Info, s_source, "Migrating settings");
                    using (new OverrideCursor(Cursors.Wait))
                    {
                        CleanUpShellViewModel();
                        // A group is copied member by member unless its own ShouldMigrate is
                        // false, so null or true lets each member decide through its own flag
                        // inside MigrateSetting; a group whose flag is false is still tested
                        // against the standalone branch.
                        foreach (MigratableSettingBaseViewModel item in viewModel.MigratableSettings)
                        {
                            if (item is MigratableSettingGroupViewModel group && group.Group.ShouldMigrate != false)
                            {
                                foreach (var member in group.Group.Members)
                                {
                                    MigrateSetting(member);
                                }
                            }
                            else if (item is MigratableSettingViewModel standalone)
                            {
                                MigrateSetting(standalone.Setting);
                            }
                        }
                    }

                    Log.Add(Severity.Info, s_source, "Settings migration completed");
                    break;

                default:
                    Log.Add(Severity.Info, s_source, "Not migrating any settings");
                    break;
            }

            // Returned so the caller can decide whether the shell view model needs rebuilding; for
            // any choice other than Migrate nothing has been copied.
            return migratedOption;
        }

        /// <summary>
        /// Handed to the shell view model so migration can be started later from the user
        /// interface; Migrate and Ignore rebuild all services from the files now on disk, while
        /// MigrateLater keeps the running ones.
        /// </summary>
        private void ShowMigrateWindowAndRefreshShellViewModel()
        {
            MigratableSettingsOptions migratedOption = ShowMigrateWindow();
            switch (migratedOption)
            {
                case MigratableSettingsOptions.MigrateLater:
                    // No further action necessary
                    break;

                case MigratableSettingsOptions.Migrate:
                case MigratableSettingsOptions.Ignore:
                    // Refresh the shell view model with the new settings.
                    CleanUpShellViewModel();
                    CreateShellViewModel();
                    m_shellViewModel.GlobalSettings.CreateSettingsViewModels(true);
                    break;

                default:
                    // Any value outside the three handled options throws instead of silently
                    // keeping the old services.
                    throw new UnexpectedEnumValueException("migratedOption", (int)migratedOption, typeof(MigratableSettingsOptions));
            }
        }

        /// <summary>
        /// Copies SourcePaths[i] to TargetPaths[i] for each index, so both lists must be built in
        /// step and TargetPaths must be at least as long; every copy overwrites, and the
        /// MigrationAction the setting was built with is not read here. For the devices setting,
        /// CommsManager.bin is copied first and EthernetService.bin second; if the first copy
        /// throws an IOException it is logged and the second file is not copied, because the whole
        /// loop sits inside one try.
        /// </summary>
        private static void MigrateSetting(MigratableSetting setting)
        {
            // ShouldMigrate is compared with true, so a null value is treated the same as false
            // and nothing is copied.
            if (setting.ShouldMigrate == true)
            {
                Log.Add(Severity.Debug, s_source, "Migrating setting: {0}", setting.Name);

                try
                {
                    for (int i = 0; i < setting.SourcePaths.Count(); i++)
                    {
                        var sourcePath = setting.SourcePaths[i];
                        var targetPath = setting.TargetPaths[i];

                        // GetAttributes works for files and directories alike; a source that has
                        // disappeared throws FileNotFoundException, an IOException, which is
                        // logged below.
                        if ((File.GetAttributes(sourcePath) & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            // CopyDirectory with overwrite set merges the source tree into the
                            // target, creating the target as needed and replacing files of the
                            // same name.
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sourcePath, targetPath, true);
                        }
                        else
                        {
                            // File.Copy does not create missing folders, so the target's directory
                            // is created first.
                            string targetDirectoryPath = Path.GetDirectoryName(targetPath);
                            if (!Directory.Exists(targetDirectoryPath))
                            {
                                Directory.CreateDirectory(targetDirectoryPath);
                            }

                            File.Copy(sourcePath, targetPath, true);
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
                catch (IOException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
                catch (NotSupportedException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
                catch (SecurityException ex)
                {
                    Log.Add(Severity.Error, s_source, "Failed to migrate setting: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Loads every store from the hidden store and builds the services in the order their
        /// constructors need. The channel database, diagnostics and device names come first because
        /// the metadata cache takes them; the metadata cache comes before the category, image and
        /// offload-related objects; telemetry comes before the Ethernet service, and the Ethernet
        /// service before the comms manager built from its devices. Load errors in the offload,
        /// telemetry, connection, setup and comms stores each show a message box, and construction
        /// then carries on.
        /// </summary>
        private void CreateShellViewModel()
        {
            Log.Add(Severity.Debug, s_source, "Loading Settings");

            // A fresh list on every build, so keys recorded by an earlier view model that was
            // cleaned up are not visited again.
            m_appDomainsInWhichAppsWereCreated = new List<MetadataKey>();

            m_channelDatabase = new ChannelDatabase(ApplicationDetails.GetHiddenFileLocation(s_channelsDatabase));

            m_diagnosticOptions = new DiagnosticOptions(ApplicationDetails.GetHiddenFileLocation(s_diagnosticSettings));
            m_deviceNameCache = new DeviceNameCache(ApplicationDetails.GetHiddenFileLocation(DeviceNameCache.HiddenFileName));

            // The outing properties are an application resource keyed by their type; the as cast
            // leaves null when no such resource exists.
            OutingProperties outingProperties = Resources[typeof(OutingProperties)] as OutingProperties;
            bool isCustomerToolset = DordaVio.Toolset.Shell.Properties.Settings.Default.IsCustomerToolset;
            // Also wipes the metadata store when the ClearMetadataCacheOnStartup setting is on,
            // and creates m_dismissedUpdates.
            InitialiseMetadataCache(isCustomerToolset);

            m_offloadOptions = new OffloadOptions(ApplicationDetails.GetHiddenFileLocation(s_offloadOptions), outingProperties, isCustomerToolset);
            if (m_offloadOptions.LoadErrors)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, DordaVio.Toolset.Shell.Properties.Resources.OffloadSettingsFileError, m_appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            m_telemetryOptions = new TelemetryOptions(ApplicationDetails.GetHiddenFileLocation(s_telemetrySettings), isCustomerToolset);
            if (m_telemetryOptions.LoadErrors)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, DordaVio.Toolset.Shell.Properties.Resources.TelemetrySettingsFileError, m_appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            m_connectionOptions = new ConnectionOptions(ApplicationDetails.GetHiddenFileLocation(s_connectionOptions));
            if (m_connectionOptions.LoadErrors)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, DordaVio.Toolset.Shell.Properties.Resources.ConnectionSettingsFileError, m_appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            m_setupOptions = new SetupOptions(ApplicationDetails.GetHiddenFileLocation(s_setupOptions), isCustomerToolset);
            if (m_setupOptions.LoadErrors)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, DordaVio.Toolset.Shell.Properties.Resources.SetupSettingsFileError, m_appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Raised only if the compatibility cache calls back; the bool is passed by value to
            // the Ethernet service below, so a callback made after that point no longer reaches
            // the service.
            bool rebuildFirmwareCompatibilityCache = false;
            m_metafileCompatibilityCache = new FirmwareCompatibilityCache(ApplicationDetails.GetHiddenFileLocation(s_compatibility), () => rebuildFirmwareCompatibilityCache = true);
            m_firmwareComponentCache = new FirmwareComponentCache(ApplicationDetails.GetHiddenFileLocation(s_components));
            m_codePackageCache = new CodePackageCache(ApplicationDetails.GetHiddenFileLocation(s_codePackages));
            m_deviceCategoryCache = new DeviceCategoryCache(ApplicationDetails.GetHiddenFileLocation(s_deviceCategory), m_metadataCache);
            // The path helper creates the folder first, so the cache is always given a directory
            // that exists.
            m_pcPrivateDataSetCache = new PCPrivateDataSetCache(GetPcPrivateDataSetCachePath());

            // Telemetry is created without a comms manager; it is given one only after the comms
            // manager has been built from the Ethernet devices below.
            m_telemetryService = new TelemetryService(m_pcPrivateDataSetCache, m_channelDatabase, m_telemetryOptions, m_offloadOptions, m_deviceCategoryCache);

            m_ethernetService = new EthernetService(
                ApplicationDetails.GetHiddenFileLocation(s_ethernetService),
                m_deviceNameCache,
                m_pcPrivateDataSetCache,
                m_metadataCache,
                m_channelDatabase,
                m_offloadOptions,
                m_connectionOptions,
                m_telemetryService,
                m_metafileCompatibilityCache,
                m_firmwareComponentCache,
                m_deviceCategoryCache,
                rebuildFirmwareCompatibilityCache);
            // Started before the comms manager is created so that the devices sequence it reads is
            // already being fed.
            m_ethernetService.Start();

            // The comms manager receives an array with a single device source, the Ethernet
            // service's devices seen as IDevice.
            m_commsManager = new CommsManager(new[] { m_ethernetService.Devices.Cast<IDevice>() }, ApplicationDetails.GetHiddenFileLocation(s_commsManager));
            if (m_commsManager.LoadErrors)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, DordaVio.Toolset.Shell.Properties.Resources.CommsSettingsFileError, m_appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Cleanup reverses this by setting the property to null before disposing the comms
            // manager.
            m_telemetryService.CommsManager = m_commsManager;
            m_deviceImageCache = new DeviceImageCache(m_metadataCache);

            m_rluOffloadSettings = new RluOffloadSettings(m_offloadOptions, m_pcPrivateDataSetCache, m_channelDatabase, m_metadataCache, m_deviceNameCache, m_deviceCategoryCache);
            m_deviceUpdatesService = new DeviceUpdatesService(ApplicationDetails.GetHiddenFileLocation(s_deviceUpdatesService), m_ethernetService, m_codePackageCache);
            // AttemptToCloseAllSetups reads m_shellViewModel, which is assigned a few lines below,
            // so the callback only works once the shell view model exists.
            m_applicationUpdatesService = new ApplicationUpdatesService(ApplicationDetails.GetHiddenFileLocation(s_applicationUpdatesService), m_ethernetService, m_deviceUpdatesService, AttemptToCloseAllSetups);
            m_favoriteSetups = new FavoriteSetups(ApplicationDetails.GetHiddenFileLocation(s_favoriteSetups));
            m_tagColorCache = new TagColorCache(ApplicationDetails.GetHiddenFileLocation(s_tagColorCache));

            // Everything built above is passed in, together with
            // ShowMigrateWindowAndRefreshShellViewModel as the callback for migrating later.
            m_shellViewModel = new ShellViewModel(m_metadataCache, m_channelDatabase, m_ethernetService, m_deviceNameCache, m_commsManager, m_offloadOptions, outingProperties, m_deviceImageCache, m_telemetryOptions, m_telemetryService, m_diagnosticOptions,
                m_rluOffloadSettings, m_codePackageCache, m_deviceCategoryCache, m_dismissedUpdates, m_applicationUpdatesService, m_deviceUpdatesService, m_connectionOptions, m_setupOptions,
                m_favoriteSetups, m_tagColorCache, ShowMigrateWindowAndRefreshShellViewModel);
            Log.Add(Severity.Debug, s_source, "Created ShellViewModel");
            // The DataContext is set last, so the window's bindings only ever see a fully
            // constructed view model.
            m_mainWindow.DataContext = m_shellViewModel;
        }

        /// <summary>
        /// Disposes what CreateShellViewModel built, roughly from the top of the dependency chain
        /// down, and nulls each field. Every step checks for null first, so calling it when nothing
        /// was built, or twice in a row, is harmless; ShowMigrateWindow and the refresh callback
        /// rely on this.
        /// </summary>
        private void CleanUpShellViewModel()
        {
            Log.Add(Severity.Debug, s_source, "Cleaning Up Settings");

            if (m_commsManager != null)
            {
                Log.Add(Severity.Debug, s_source, "Stopping Comms");
                // Telemetry is detached from the comms manager before that manager is disposed, so
                // it does not keep a reference to a disposed object.
                if (m_telemetryService != null)
                {
                    m_telemetryService.CommsManager = null;
                }

                m_commsManager.Dispose();
                m_commsManager = null;
            }

            if (m_shellViewModel != null)
            {
                // The watch page layout is saved while the view model is still alive; the view
                // model is then detached from the window before being disposed, so bindings do not
                // read a disposed object.
                m_shellViewModel.Watch.SaveSelectedPageLayout();

                Log.Add(Severity.Debug, s_source, "Stopping UI Services");
                m_mainWindow.DataContext = null;
                m_shellViewModel.Dispose();
                m_shellViewModel = null;
            }

            if (m_telemetryService != null)
            {
                Log.Add(Severity.Debug, s_source, "Stopping telemetry");
                m_telemetryService.Dispose();
                m_telemetryService = null;
            }

            if (m_ethernetService != null)
            {
                Log.Add(Severity.Debug, s_source, "Stopping device connections");
                m_ethernetService.Dispose();
                m_ethernetService = null;
            }

            // Unload domains - should have been taken care of by unloading of shell view model
            if (m_appDomainsInWhichAppsWereCreated != null && m_appDomainsInWhichAppsWereCreated.Any())
            {
                // Unload the MetadataSpecificApp instances now running in seperate app domains.
                Log.Add(Severity.Debug, s_source, "Closing {0} setup hosts", m_appDomainsInWhichAppsWereCreated.Count);
                // One delegate serves every domain; it must be a static method because DoCallback
                // runs it inside each metadata app domain.
                var disposeOfApps = new CrossAppDomainDelegate(DisposeOfMetadataSpecificApp);
                foreach (var metadataKey in m_appDomainsInWhichAppsWereCreated)
                {
                    Log.Add(Severity.Debug, s_source, "Closing {0}", metadataKey);
                    // This goes through the metadata cache, so it has to happen before
                    // m_metadataCache is disposed further down.
                    m_metadataCache.DoCallback(metadataKey, disposeOfApps);
                }

                // Cleared so that a second cleanup does not call into the same domains again.
                m_appDomainsInWhichAppsWereCreated.Clear();
            }

            if (m_applicationUpdatesService != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing device update checker");
                m_applicationUpdatesService.Dispose();
                m_applicationUpdatesService = null;
            }

            if (m_deviceUpdatesService != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing device update service");
                m_deviceUpdatesService.Dispose();
                m_deviceUpdatesService = null;
            }

            if (m_rluOffloadSettings != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing removable storage settings");
                m_rluOffloadSettings.Dispose();
                m_rluOffloadSettings = null;
            }

            if (m_dismissedUpdates != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing dismissed metadata updates cache");
                // This cache is only dropped, not disposed.
                m_dismissedUpdates = null;
            }

            // Disposed only after the app-domain callbacks above, which need the cache to reach
            // each domain.
            if (m_metadataCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing metadata cache");
                m_metadataCache.Dispose();
                m_metadataCache = null;
            }

            if (m_channelDatabase != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing channel database");
                m_channelDatabase.Dispose();
                m_channelDatabase = null;
            }

            if (m_deviceNameCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing device name cache");
                m_deviceNameCache.Dispose();
                m_deviceNameCache = null;
            }

            if (m_offloadOptions != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing offload settings");
                m_offloadOptions.Dispose();
                m_offloadOptions = null;
            }

            if (m_telemetryOptions != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing telemetry settings");
                m_telemetryOptions.Dispose();
                m_telemetryOptions = null;
            }

            if (m_diagnosticOptions != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing diagnostic settings");
                m_diagnosticOptions.Dispose();
                m_diagnosticOptions = null;
            }

            if (m_metafileCompatibilityCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing metafile compatibility cache");
                m_metafileCompatibilityCache.Dispose();
                m_metafileCompatibilityCache = null;
            }

            if (m_firmwareComponentCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing firmware component cache");
                m_firmwareComponentCache.Dispose();
                m_firmwareComponentCache = null;
            }

            if (m_codePackageCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing code package cache");
                m_codePackageCache.Dispose();
                m_codePackageCache = null;
            }

            if (m_deviceCategoryCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing device category cache");
                m_deviceCategoryCache.Dispose();
                m_deviceCategoryCache = null;
            }

            if (m_connectionOptions != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing connection settings");
                m_connectionOptions.Dispose();
                m_connectionOptions = null;
            }

            if (m_setupOptions != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing setup settings");
                m_setupOptions.Dispose();
                m_setupOptions = null;
            }

            if (m_favoriteSetups != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing favorite setups");
                m_favoriteSetups.Dispose();
                m_favoriteSetups = null;
            }

            if (m_tagColorCache != null)
            {
                Log.Add(Severity.Debug, s_source, "Disposing tags color cache");
                m_tagColorCache.Dispose();
                m_tagColorCache = null;
            }
        }

        /// <summary>
        /// Creates the metadata cache over its store folder, first deleting that folder and
        /// everything in it when ClearMetadataCacheOnStartup is on; the wipe runs on every
        /// CreateShellViewModel, including the rebuild after a migration, not only at application
        /// start. The existence check avoids DirectoryNotFoundException on a first run.
        /// </summary>
        private void InitialiseMetadataCache(bool isCustomerToolset)
        {
            string storage = ApplicationDetails.GetHiddenSubStore(MetadataCache.StoreName);

            if (DordaVio.Toolset.Shell.Properties.Settings.Default.ClearMetadataCacheOnStartup)
            {
                if (Directory.Exists(storage))
                {
                    Directory.Delete(storage, true);
                }
            }

            // Needs the channel database, device name cache and diagnostic options to have been
            // created already, which is why CreateShellViewModel builds those first.
            m_metadataCache = new MetadataCache(storage, true, m_channelDatabase, m_deviceNameCache, m_diagnosticOptions, isCustomerToolset);
            m_metadataCache.SetProtectedContentViewingCheck(CheckCanShowProtectedContent);
            // Each new cache instance gets its own subscription, so a rebuilt shell view model
            // still hears about new app domains.
            m_metadataCache.MetadataAppDomainCreated += m_metadataCache_MetadataAppDomainCreated;

            InitializeDismissedMetadataUpdateCache();
        }

        /// <summary>
        /// The dismissed-updates cache lives in the Setup Information folder of the hidden store,
        /// the same folder GetMigratableSettings copies from an older version.
        /// </summary>
        private void InitializeDismissedMetadataUpdateCache()
        {
            string storage = ApplicationDetails.GetHiddenSubStore(s_setupsInformationDirectory);
            m_dismissedUpdates = new DismissedSetupUpdatesCache(storage, m_metadataCache);
        }

        /// <summary>
        /// Given to the metadata cache, which calls it with a protection code stream; the answer
        /// comes entirely from the component manager.
        /// </summary>
        private static bool CheckCanShowProtectedContent(MemoryStream protectionCode)
        {
            return ComponentManager.Instance.CheckDataProtection(protectionCode);
        }

        /// <summary>
        /// When the metadata cache creates an app domain, a MetadataSpecificApp is created inside
        /// it with the main window handle, the comms manager and the device name cache as
        /// constructor arguments, and branding is then loaded in that domain. Nothing happens
        /// before a main window exists, and the key is recorded only when creation returns an
        /// instance, so cleanup visits only domains that have one.
        /// </summary>
        private void m_metadataCache_MetadataAppDomainCreated(object sender, MetadataAppDomainCreatedEventArgs e)
        {
            if (MainWindow != null)
            {
                if (ApplicationExceptionHelper.Instance != null)
                {
                    // The exception helper's domain handling is applied and a logging handler
                    // attached only when that helper has been set up.
                    ApplicationExceptionHelper.Instance.HandleDomain(AppDomain.CurrentDomain);
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                }

                // The main window has been shown by now, so it has a native handle to pass to the
                // new app instance.
                var windowInteropHelper = new WindowInteropHelper(MainWindow);
                IntPtr mainWindowHandle = windowInteropHelper.Handle;

                var created = m_metadataCache.CreateInstance<MetadataSpecificApp>(e.Key, new object[] { mainWindowHandle, m_commsManager, m_deviceNameCache });
                if (created != null)
                {
                    //// Cross domain callback happens synchronously
                    m_metadataCache.DoCallback(e.Key, BrandingLoader.LoadBranding);
                    // Recorded for CleanUpShellViewModel, which disposes the instance in this
                    // domain by key.
                    m_appDomainsInWhichAppsWereCreated.Add(e.Key);
                }
            }
        }

        /// <summary>
        /// The cast assumes ExceptionObject is an Exception; the exception is only logged.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Add(s_source, (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so the returned path always
        /// names an existing directory.
        /// </summary>
        private static string GetPcPrivateDataSetCachePath()
        {
            var path = ApplicationDetails.GetHiddenSubStore("PCPrivateDataSets");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Finds the first argument whose extension, lower-cased with the current culture, equals
        /// MetadataPackage.FileExtensionWithPeriod, switches the saved shell tab setting to the
        /// setups tab index and imports the package. A package whose UniqueIdentifier is Guid.Empty
        /// is treated as public: it is imported with the second argument false and not queued for
        /// opening; any other package is imported with true and its new path stored. The result
        /// reads the stored field, so it is true whenever an opening is still pending, even from an
        /// earlier call.
        /// </summary>
        internal bool CheckForToolsetFile(IEnumerable<string> commandLine)
        {
            // Check for a metadata package among the command line arguments
            var toolsetFile = commandLine.FirstOrDefault(a => Path.GetExtension(a).ToLower(CultureInfo.CurrentCulture) == MetadataPackage.FileExtensionWithPeriod);
            if (!string.IsNullOrEmpty(toolsetFile))
            {
                DordaVio.Toolset.Shell.Properties.Settings.Default.ShellTabIndex = s_setupTabIndex;

                bool publicSetup;
                // The package is opened only to read its identifier and is closed again before the
                // import reads the file; exceptions from opening it propagate to the caller.
                using (var package = MetadataPackage.OpenRead(toolsetFile))
                {
                    publicSetup = package.UniqueIdentifier == Guid.Empty;
                }

                string setupPath = m_shellViewModel.Setup.SetupRepository.ImportSetup(toolsetFile, !publicSetup);
                if (!publicSetup)
                {
                    m_setupToOpenFilePath = setupPath;
                }
            }

            return !string.IsNullOrEmpty(m_setupToOpenFilePath);
        }

        internal static IEnumerable<Version> GetPreviousToolsetVersions()
        {
            List<Version> previousVersions = new List<Version>();

            var currentToolsetVersion = Assembly.GetExecutingAssembly().GetName().Version;
            currentToolsetVersion = new Version(currentToolsetVersion.Major, currentToolsetVersion.Minor);

            try
            {
                foreach (var item in Directory.EnumerateDirectories(Directory.GetParent(ApplicationDetails.RootStore).FullName))
                {
                    if (Version.TryParse(Path.GetFileName(item), out Version version) && version < currentToolsetVersion)
                    {
                        previousVersions.Add(version);
                    }
                }
            }
            catch (PathTooLongException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (SecurityException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (DirectoryNotFoundException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (IOException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (ArgumentException exception)
            {
                Log.Add(s_source, exception);
            }
            catch (Exception exception)
            {
                Log.Add(s_source, exception);
                throw;
            }

            return previousVersions;
        }

        /// <summary>
        /// Builds the list of what can be copied from one older version. Two sibling folders named
        /// major.minor are searched: the one beside the hidden store, for binary settings and setup
        /// information, and the one beside the root store, for library, watch layout, setups and
        /// setup history. Each item is added only when its source exists, a file or a non-empty
        /// folder, and its target is the same relative name under the current store.
        /// </summary>
        internal static IEnumerable<MigratableSettingBase> GetMigratableSettings(Version toolsetVersion)
        {
            var settings = new List<MigratableSettingBase>();

            // ToString(2) gives major.minor only, so version 5.1 and 5.1.0 both map to the folder
            // 5.1.
            string previousVersionSettingsDirectory = Path.Combine(Directory.GetParent(ApplicationDetails.HiddenStore).FullName, toolsetVersion.ToString(2));
            if (IsSettingsDirectoryValid(previousVersionSettingsDirectory))
            {
                // Channels database
                var channelDatabasePath = Path.Combine(previousVersionSettingsDirectory, s_channelsDatabase);
                if (File.Exists(channelDatabasePath))
                {
                    var targetDatabasePath = Path.Combine(ApplicationDetails.HiddenStore, s_channelsDatabase);
                    settings.Add(new MigratableSetting(MigratableSettingsResources.Channels, channelDatabasePath, targetDatabasePath, MigrationAction.Replace, false));
                }

                // Device Service & Comms manager
                var commsManagerPath = Path.Combine(previousVersionSettingsDirectory, s_commsManager);
                // The devices item needs both the comms manager file and the Ethernet service
                // file; if either is missing neither is offered.
                if (File.Exists(commsManagerPath))
                {
                    var ethernetServicePath = Path.Combine(previousVersionSettingsDirectory, s_ethernetService);
                    if (File.Exists(ethernetServicePath))
                    {
                        var targetCommsManagerPath = Path.Combine(ApplicationDetails.HiddenStore, s_commsManager);
                        var targetEthernetServicePath = Path.Combine(ApplicationDetails.HiddenStore, s_ethernetService);
                        var sourcePaths = new List<string> { commsManagerPath, ethernetServicePath };
                        var targetPaths = new List<string> { targetCommsManagerPath, targetEthernetServicePath };
                        settings.Add(new MigratableSetting(MigratableSettingsResources.Devices, sourcePaths, targetPaths, MigrationAction.Replace, false));
                    }
                }

                // Outing leader capabilities token store
                var tokenPath = Path.Combine(previousVersionSettingsDirectory, s_capabilitiesTokenDirectory);
                if (IsSettingsDirectoryValid(tokenPath))
                {
                    var targetTokenPath = Path.Combine(ApplicationDetails.HiddenStore, s_capabilitiesTokenDirectory);
                    settings.Add(new MigratableSetting(MigratableSettingsResources.Tokens, tokenPath, targetTokenPath, MigrationAction.AddOrReplace, false));
                }

                // Setup favorites
                var favoriteSetupsPath = Path.Combine(previousVersionSettingsDirectory, s_favoriteSetups);
                if (File.Exists(favoriteSetupsPath))
                {
                    var targetFavoriteSetupsPath = Path.Combine(ApplicationDetails.HiddenStore, s_favoriteSetups);
                    settings.Add(new MigratableSetting(MigratableSettingsResources.FavoriteSetups, favoriteSetupsPath, targetFavoriteSetupsPath, MigrationAction.Add, true));
                }

                // Tags Color List
                var tagColorCachePath = Path.Combine(previousVersionSettingsDirectory, s_tagColorCache);
                if (File.Exists(tagColorCachePath))
                {
                    var targetTagColorCachePath = Path.Combine(ApplicationDetails.HiddenStore, s_tagColorCache);
                    settings.Add(new MigratableSetting(MigratableSettingsResources.TagColorCache, tagColorCachePath, targetTagColorCachePath, MigrationAction.Add, true));
                }

                // General settings (should be restarted after import)
                var sourceSettingPaths = new List<string>();
                // The two lists grow together, one source and one target for each file found, so
                // index i means the same file in both as MigrateSetting requires; if only
                // Telemetry.bin and SetupOptions.bin exist, each list holds exactly those two
                // entries in that order.
                var targetSettingPaths = new List<string>();

                // Offload Options
                var offloadOptionsPath = Path.Combine(previousVersionSettingsDirectory, s_offloadOptions);
                if (File.Exists(offloadOptionsPath))
                {
                    sourceSettingPaths.Add(offloadOptionsPath);
                    var targetOffloadOptionsPath = Path.Combine(ApplicationDetails.HiddenStore, s_offloadOptions);
                    targetSettingPaths.Add(targetOffloadOptionsPath);
                }

                // Telemetry Options
                var telemetryPath = Path.Combine(previousVersionSettingsDirectory, s_telemetrySettings);
                if (File.Exists(telemetryPath))
                {
                    sourceSettingPaths.Add(telemetryPath);
                    var targetTelemetryPath = Path.Combine(ApplicationDetails.HiddenStore, s_telemetrySettings);
                    targetSettingPaths.Add(targetTelemetryPath);
                }

                // Diagnostics
                var diagnosticsPath = Path.Combine(previousVersionSettingsDirectory, s_diagnosticSettings);
                if (File.Exists(diagnosticsPath))
                {
                    sourceSettingPaths.Add(diagnosticsPath);
                    var targetDiagnosticsPath = Path.Combine(ApplicationDetails.HiddenStore, s_diagnosticSettings);
                    targetSettingPaths.Add(targetDiagnosticsPath);
                }

                // Connection
                var connectionPath = Path.Combine(previousVersionSettingsDirectory, s_connectionOptions);
                if (File.Exists(connectionPath))
                {
                    sourceSettingPaths.Add(connectionPath);
                    var targetConnectionPath = Path.Combine(ApplicationDetails.HiddenStore, s_connectionOptions);
                    targetSettingPaths.Add(targetConnectionPath);
                }

                // Setup
                var setupOptionsPath = Path.Combine(previousVersionSettingsDirectory, s_setupOptions);
                if (File.Exists(setupOptionsPath))
                {
                    sourceSettingPaths.Add(setupOptionsPath);
                    var targetSetupPath = Path.Combine(ApplicationDetails.HiddenStore, s_setupOptions);
                    targetSettingPaths.Add(targetSetupPath);
                }

                // Metadata
                var metadataOptionsPath = Path.Combine(previousVersionSettingsDirectory, s_metadataOptions);
                if (File.Exists(metadataOptionsPath))
                {
                    sourceSettingPaths.Add(metadataOptionsPath);
                    var targetMetadataPath = Path.Combine(ApplicationDetails.HiddenStore, s_metadataOptions);
                    targetSettingPaths.Add(targetMetadataPath);
                }

                // General settings
                if (sourceSettingPaths.Any())
                {
                    // The general settings become one item, offered only when at least one of the
                    // files above was found.
                    settings.Add(new MigratableSetting(MigratableSettingsResources.Settings, sourceSettingPaths, targetSettingPaths, MigrationAction.Replace, false));
                }
            }

            // The second search root is the older version's folder beside the root store, which
            // holds user files rather than hidden settings.
            string previousVersionRootStore = Path.Combine(Directory.GetParent(ApplicationDetails.RootStore).FullName, toolsetVersion.ToString(2));
            if (IsSettingsDirectoryValid(previousVersionRootStore))
            {
                // General library files
                var generalLibraryPath = Path.Combine(previousVersionRootStore, s_libraryDirectory);
                if (IsSettingsDirectoryValid(generalLibraryPath))
                {
                    var targetGeneralLibraryPath = Path.Combine(ApplicationDetails.RootStore, s_libraryDirectory);
                    // Library files are offered as a group filtered by the library extension.
                    settings.Add(new MigratableSettingGroup(MigratableSettingsResources.Library, generalLibraryPath, targetGeneralLibraryPath, s_libraryExtension, MigrationAction.Add, true));
                }

                // Setups Live Data layout
                var watchPagePath = Path.Combine(previousVersionRootStore, s_settingsDirectory, s_watchPageFile);
                if (File.Exists(watchPagePath))
                {
                    var targetWatchPagePath = Path.Combine(ApplicationDetails.RootStore, s_settingsDirectory, s_watchPageFile);
                    settings.Add(new MigratableSetting(MigratableSettingsResources.LiveData, watchPagePath, targetWatchPagePath, MigrationAction.Replace, false));
                }

                // Setups
                var setupPath = Path.Combine(previousVersionRootStore, s_setupsDirectory);
                if (IsSettingsDirectoryValid(setupPath))
                {
                    var targetSetupPath = Path.Combine(ApplicationDetails.RootStore, s_setupsDirectory);

                    MigratableSettingGroup setupGroup;
                    // The setup information folder is looked for beside the hidden store, even
                    // when that folder failed the validity check above.
                    var setupInformationRootPath = Path.Combine(previousVersionSettingsDirectory, s_setupsInformationDirectory);
                    // Without setup information, the group holds the setups folder alone;
                    // otherwise it also carries the two kinds of dismissed-update cache files from
                    // the information folder, selected by their extensions.
                    if (!IsSettingsDirectoryValid(setupInformationRootPath))
                    {
                        setupGroup = new MigratableSettingGroup(MigratableSettingsResources.Setups, setupPath, targetSetupPath, s_setupExtension, MigrationAction.Add, true);
                    }
                    else
                    {
                        var targetSetupInformationPath = Path.Combine(ApplicationDetails.HiddenStore, s_setupsInformationDirectory);
                        var setups = new List<MigratableSettingGroupItem>
                        {
                            new MigratableSettingGroupItem(setupPath, targetSetupPath, s_setupExtension),
                            new MigratableSettingGroupItem(setupInformationRootPath, targetSetupInformationPath, s_dismissedMetadataUpdateCacheExtension),
                            new MigratableSettingGroupItem(setupInformationRootPath, targetSetupInformationPath, s_dismissedModelUpdateCacheExtension)
                        };

                        setupGroup = new MigratableSettingGroup(MigratableSettingsResources.Setups, setups, MigrationAction.Add, true);
                    }

                    settings.Add(setupGroup);

                    // Setup History
                    var setupHistoryPath = Path.Combine(previousVersionRootStore, SetupPackageVersionExtensions.HistoryFolderName);
                    // Setup history is only offered alongside a setups group, and it is linked to
                    // that group.
                    if (IsSettingsDirectoryValid(setupHistoryPath))
                    {
                        var targetSetupHistoryPath = Path.Combine(ApplicationDetails.RootStore, SetupPackageVersionExtensions.HistoryFolderName);
                        settings.Add(new MigratableSettingLinkedGroup(MigratableSettingsResources.SetupHistory, setupHistoryPath, targetSetupHistoryPath, setupGroup, s_setupExtension, MigrationAction.Add, true));
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// A folder counts as present only when it exists and holds at least one entry, so an empty
        /// leftover folder produces no migration item; a path to a file fails Directory.Exists.
        /// </summary>
        private static bool IsSettingsDirectoryValid(string path)
        {
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Log.Add(Severity.Debug, s_source, "Loaded assembly '{0}'", args.LoadedAssembly.FullName);
        }

        /// <summary>
        /// Only logs; e.Handled stays false, so WPF's default handling follows.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Add(s_source, e.Exception);
        }

        /// <summary>
        /// Only logs; SetObserved is not called on the exception.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log.Add(s_source, e.Exception);
        }

        /// <summary>
        /// Forwarded to the shell view model, so it relies on m_shellViewModel being set, which is
        /// the case from the end of CreateShellViewModel until cleanup.
        /// </summary>
        private bool AttemptToCloseAllSetups()
        {
            return m_shellViewModel.AttemptToCloseAllSetups();
        }
    }
}

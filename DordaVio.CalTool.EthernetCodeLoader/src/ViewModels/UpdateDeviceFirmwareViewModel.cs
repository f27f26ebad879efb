/*
 * Drives the dialog that picks a code package and starts a firmware update for one Ethernet
 * device. A package comes either from a file dialog import or from a sorted list of cached
 * packages compatible with the device. Both routes go through LoadCodePackage, which opens and
 * validates the file, shows disclaimers, fills Components from the device, pairs code-loading
 * payloads with them and sets the warning, breaking-change and disclaimer texts. UpdateCommands
 * recomputes version differences and prerequisite state and decides whether Update may run, so it
 * is called after every input that could change that answer. Device events keep the connection
 * status and component list current, and Update hands the loaded package, components and payloads
 * to a modal status window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using DordaVio.CalTool.EthernetCodeLoader.CodePackage;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.CalTool.EthernetCodeLoader.Properties;
using DordaVio.Toolset.ViewModels;
using DordaVio.CalTool.EthernetCodeLoader.Views;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.Diagnostics;
using Qualefen.UI;
using Version = System.Version;

namespace DordaVio.CalTool.EthernetCodeLoader.ViewModels
{
    /// <summary>
    /// Owns the loaded package and the cache passed to its constructor: Dispose releases both,
    /// detaches the four device handlers and raises Close.
    /// </summary>
    internal class UpdateDeviceFirmwareViewModel : NotifyPropertyChangedBase, IForceFirmwareUpdate, IDisposable
    {
        /// <summary>
        /// Status texts used by CheckDeviceConnectionStatus for its three connection states; a
        /// known remote machine name takes the place of the first one.
        /// </summary>
        private static readonly string m_connectedToDifferentApp = "Connected to: A different application on this machine";
        private static readonly string m_connected = "Connected";
        private static readonly string m_connecting = "Connecting...";
        /// <summary>
        /// Device description computed once in the constructor and passed to VerifyDeviceComponents
        /// on every CheckVersions pass.
        /// </summary>
        private readonly string m_deviceLogEntryName;
        /// <summary>
        /// Starts true; LoadCodePackage holds it false while a package is loading, which blocks
        /// CloseDialog and the dispose that follows the status window closing.
        /// </summary>
        private bool m_allowClose = true;
        private bool m_isLoadingCodePackage;
        private bool m_prerequisiteConditionsNotMet;
        private bool m_isBreakingChangeAccepted;
        /// <summary>
        /// Set only after the device accepts the loaded package's properties, and reset at the
        /// start of every load, so a failed or rejected load leaves Update disabled.
        /// </summary>
        private bool m_packageIsCompatible;
        private bool m_isConnected;
        /// <summary>
        /// Each code-loading payload of the loaded package, with the component view models it
        /// covers; filled by LoadCodePackage, read by CheckVersions and passed to the status view
        /// model.
        /// </summary>
        private readonly Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> m_payloads = new Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>>();
        private string m_breakingChangeMessage;
        private string m_packageWarningMessage;
        private string m_incompatibleCodePackage;
        private string m_preSendDisclaimerMessage;
        private string m_connectionStatus;
        /// <summary>
        /// Most recently loaded package; TryLoad writes it through its out parameter, and
        /// UpdateCommands, the prerequisite check and Update all read it.
        /// </summary>
        private Qualefen.Chp.CodePackage.CodePackage m_codePackage;
        private CodePackageCache m_codePackageCache;

        private readonly ObservableCollection<ICodePackageData> m_compatibleCodePackages;
        private ICodePackageData m_selectedCompatibleCodePackage;
        /// <summary>
        /// Default view over m_compatibleCodePackages, sorted with CodePackageDataComparer;
        /// LoadCodePackage moves its current item to a newly imported package.
        /// </summary>
        private readonly ListCollectionView m_compatibleCodePackagesView;

        /// <summary>
        /// Event-args instances are built once and reused for every change notification of the
        /// matching property.
        /// </summary>
        private readonly PropertyChangedEventArgs m_allowCloseChangedArgs = new PropertyChangedEventArgs(nameof(AllowClose));
        private readonly PropertyChangedEventArgs m_breakingChangeMessageChangedArgs = new PropertyChangedEventArgs(nameof(BreakingChangeMessage));
        private readonly PropertyChangedEventArgs m_isLoadingCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(IsLoadingCodePackage));
        private readonly PropertyChangedEventArgs m_packageWarningMessageChangedArgs = new PropertyChangedEventArgs(nameof(PackageWarningMessage));
        private readonly PropertyChangedEventArgs m_prerequisiteConditionsNotMetChangedArgs = new PropertyChangedEventArgs(nameof(PrerequisiteConditionsNotMet));
        private readonly PropertyChangedEventArgs m_preSendDisclaimerMessageChangedArgs = new PropertyChangedEventArgs(nameof(PreSendDisclaimerMessage));
        private readonly PropertyChangedEventArgs m_selectedCompatibleCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(SelectedCompatibleCodePackage));
        private readonly PropertyChangedEventArgs m_incompatibleCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(IncompatibleCodePackage));
        private readonly PropertyChangedEventArgs m_isBreakingChangeAcceptedChangedArgs = new PropertyChangedEventArgs(nameof(IsBreakingChangeAccepted));
        private readonly PropertyChangedEventArgs m_connectionStatusChangedArgs = new PropertyChangedEventArgs(nameof(ConnectionStatus));
        private readonly PropertyChangedEventArgs m_IsConnectedChangedArgs = new PropertyChangedEventArgs(nameof(IsConnected));
        

        /// <summary>
        /// Requires a device; the cache is read straight away to list compatible packages, so a
        /// null cache fails here too. Components is created before CheckDeviceConnectionStatus
        /// runs, because that call may refill it.
        /// </summary>
        public UpdateDeviceFirmwareViewModel(EthernetDevice device, CodePackageCache codePackageCache)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            // These four subscriptions all route to CheckDeviceConnectionStatus and are removed
            // again in Dispose(bool).
            Device.ComponentsChanged += Device_ComponentsChanged;
            Device.IsConnectedToADifferentPortChanged += Device_IsConnectedToADifferentPortChanged;
            Device.ConnectedMachineNameChanged += Device_ConnectedMachineNameChanged;
            Device.IsConnectedChanged += Device_IsConnectedChanged;
            m_deviceLogEntryName = device.DeviceInfo.ToString();
            m_codePackageCache = codePackageCache;
            Components = new ObservableCollection<DeviceComponentViewModel>();

            ImportCodeFileCommand = new SimpleCommand(ImportCodeFile);
            // UpdateCommands is the command's second argument; its bool result reports whether an
            // update can start, and its side effects refresh version and prerequisite state.
            UpdateCommand = new SimpleCommand(Update, UpdateCommands);
            CloseDialogCommand = new SimpleCommand<Window>(CloseDialog);

            m_compatibleCodePackages = new ObservableCollection<ICodePackageData>(m_codePackageCache.GetCompatibleCodePackages(Device));
            m_compatibleCodePackagesView = CollectionViewSource.GetDefaultView(m_compatibleCodePackages) as ListCollectionView;
            m_compatibleCodePackagesView.CustomSort = new CodePackageDataComparer();
            // Leaves the list with no current item, so no package is loaded until the user chooses
            // one.
            m_compatibleCodePackagesView.MoveCurrentTo(null);

            // Sets the initial connection text and, when the device is already connected here,
            // fills Components.
            CheckDeviceConnectionStatus();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path does work. A second call finds the package and cache fields null
        /// and skips them, while still removing the handlers again and raising Close again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Device != null)
                {
                    Device.ComponentsChanged -= Device_ComponentsChanged;
                    Device.IsConnectedToADifferentPortChanged -= Device_IsConnectedToADifferentPortChanged;
                    Device.ConnectedMachineNameChanged -= Device_ConnectedMachineNameChanged;
                    Device.IsConnectedChanged -= Device_IsConnectedChanged;
                }
                if (m_codePackage != null)
                {
                    m_codePackage.Dispose();
                    m_codePackage = null;
                }
                if (m_codePackageCache != null)
                {
                    m_codePackageCache.Dispose();
                    m_codePackageCache = null;
                }
                // Raised last, after the package and cache have been released.
                Close?.Invoke(this, EventArgs.Empty);
            }
        }

        private static readonly Regex s_versionRegEx = new Regex(@"(?<version>\d+(?:\.\d+){1,3})");

        public EthernetDevice Device { get; private set; }

        public ObservableCollection<DeviceComponentViewModel> Components { get; private set; }

        public ObservableCollection<ICodePackageData> CompatibleCodePackages
        {
            get
            {
                return m_compatibleCodePackages;
            }
        }
        public SimpleCommand ImportCodeFileCommand { get; private set; }
        public SimpleCommand UpdateCommand { get; private set; }
        public SimpleCommand<Window> CloseDialogCommand { get; private set; }

        public string DeviceConnectionInfo { get; private set; }
        public bool IsConnected
        {
            get
            {
                return m_isConnected;
            }
            private set
            {
                if (m_isConnected != value)
                {
                    m_isConnected = value;
                    OnPropertyChanged(m_IsConnectedChangedArgs);
                }
            }
        }

        public string ConnectionStatus
        {
            get
            {
                return m_connectionStatus;
            }
            private set
            {
                if (m_connectionStatus != value)
                {
                    m_connectionStatus = value;
                    OnPropertyChanged(m_connectionStatusChangedArgs);
                }
            }
        }
        public bool AllowClose
        {
            get
            {
                return m_allowClose;
            }
            private set
            {
                // Set reports whether the value changed; only then are the commands refreshed.
                if (Set(m_allowCloseChangedArgs, ref m_allowClose, value))
                {
                    UpdateCommands();
                }
            }
        }
        public string PreSendDisclaimerMessage
        {
            get
            {
                return m_preSendDisclaimerMessage;
            }
            private set
            {
                Set(m_preSendDisclaimerMessageChangedArgs, ref m_preSendDisclaimerMessage, value);
            }
        }

        public string BreakingChangeMessage
        {
            get
            {
                return m_breakingChangeMessage;
            }
            private set
            {
                Set(m_breakingChangeMessageChangedArgs, ref m_breakingChangeMessage, value);
            }
        }

        public bool IsLoadingCodePackage
        {
            get
            {
                return m_isLoadingCodePackage;
            }
            private set
            {
                Set(m_isLoadingCodePackageChangedArgs, ref m_isLoadingCodePackage, value);
            }
        }

        public bool IsBreakingChangeAccepted
        {
            get
            {
                return m_isBreakingChangeAccepted;
            }
            set
            {
                // Ticking acceptance re-evaluates UpdateCommands, which is what lets Update run
                // while a breaking-change message is shown.
                if (m_isBreakingChangeAccepted != value)
                {
                    m_isBreakingChangeAccepted = value;
                    OnPropertyChanged(m_isBreakingChangeAcceptedChangedArgs);
                    UpdateCommands();
                }
            }
        }

        /// <summary>
        /// The error resource with the support contact resource inserted into its placeholder.
        /// </summary>
        public static string PrerequisiteConditionsNotMetError
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, Resources.Error_PrerequisiteConditionsNotMet, Resources.SupportRepresentative);
            }
        }

        public string PackageWarningMessage
        {
            get
            {
                return m_packageWarningMessage;
            }
            private set
            {
                Set(m_packageWarningMessageChangedArgs, ref m_packageWarningMessage, value);
            }
        }

        public ICodePackageData SelectedCompatibleCodePackage
        {
            get
            {
                return m_selectedCompatibleCodePackage;
            }
            // Choosing a non-null entry clears IncompatibleCodePackage and loads the entry's file
            // before PropertyChanged is raised; clearing the selection loads nothing. Setting
            // IncompatibleCodePackage to empty does not touch the selection, so the two setters do
            // not recurse.
            set
            {
                if (m_selectedCompatibleCodePackage != value)
                {
                    m_selectedCompatibleCodePackage = value;
                    if (value != null)
                    {
                        IncompatibleCodePackage = string.Empty;
                        LoadSelectedCompatibleCodePackage();
                    }

                    OnPropertyChanged(m_selectedCompatibleCodePackageChangedArgs);
                }
            }
        }

        public string IncompatibleCodePackage
        {
            get
            {
                return m_incompatibleCodePackage;
            }
            // A non-empty value clears the selection, so through these setters an incompatible
            // package name and a selected compatible entry are not both set; an empty or null
            // value leaves the selection alone.
            private set
            {
                if (m_incompatibleCodePackage != value)
                {
                    m_incompatibleCodePackage = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        SelectedCompatibleCodePackage = null;
                    }
                    OnPropertyChanged(m_incompatibleCodePackageChangedArgs);
                }
            }
        }

        public UpdateFirmwareOperation Operation { get; private set; }

        public bool PrerequisiteConditionsNotMet
        {
            get
            {
                return m_prerequisiteConditionsNotMet;
            }
            set
            {
                if (m_prerequisiteConditionsNotMet != value)
                {
                    m_prerequisiteConditionsNotMet = value;
                    OnPropertyChanged(m_prerequisiteConditionsNotMetChangedArgs);
                }
            }
        }

        /// <summary>
        /// Stored in Settings.Default rather than a field; a change raises ForceUpdateChanged and
        /// refreshes the commands.
        /// </summary>
        public bool ForceUpdate
        {
            get
            {
                return Settings.Default.ForceUpdateFirmware;
            }
            set
            {
                if (Settings.Default.ForceUpdateFirmware != value)
                {
                    Settings.Default.ForceUpdateFirmware = value;
                    OnForceUpdateChanged();
                }
            }
        }
        private void OnForceUpdateChanged()
        {
            ForceUpdateChanged?.Invoke(this, EventArgs.Empty);
            UpdateCommands();
        }
        public event EventHandler ForceUpdateChanged;
        public event EventHandler Close;

        /// <summary>
        /// Rebuilds Components from the device's current component list, one view model per
        /// component, dropping any prerequisite placeholder rows added earlier.
        /// </summary>
        private void PopulateComponents()
        {
            Components.Clear();
            foreach (IFirmwareUpdateDeviceComponent c in Device.Components)
            {
                Components.Add(new DeviceComponentViewModel(this, c));
            }
        }

        private const string s_selectFileTitle = "Update Active Device";
        private const string s_filter_CodeFileImport = "Code Files (*{0})|*{0}";
        private const string s_companyName = "Qualefen";
        /// <summary>
        /// Initialized when the type is first used; CreateHiddenStore makes sure the folder exists.
        /// </summary>
        private static string s_hiddenStore = CreateHiddenStore();
        /// <summary>
        /// Cancelling the dialog loads nothing but still refreshes the command state.
        /// </summary>
        private void ImportCodeFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = string.Format(CultureInfo.CurrentCulture, s_filter_CodeFileImport, ".code"),
                FilterIndex = 0,
                Title = s_selectFileTitle,
                Multiselect = false
            };

            var result = dialog.ShowDialog();
            if (result.GetValueOrDefault())
            {
                // Imports, unlike recalls from the list, are copied into the package cache by
                // LoadCodePackage.
                LoadCodePackage(dialog.FileName, isImport: true);
            }
            UpdateCommands();
        }

        /// <summary>
        /// Loads the code package selected from the list of compatible code packages.
        /// VM binds to SelectedCompatibleCodePackage. Setting it fires off the current call.
        /// </summary>
        private void LoadSelectedCompatibleCodePackage()
        {
            LoadCodePackage(m_selectedCompatibleCodePackage.FilePath, false);
            UpdateCommands();
        }

        private const string s_source = "UpdateActiveDeviceViewModel";
        /// <summary>
        /// Passed to TryLoad as the minimum version together with the stream; TryLoad also reports
        /// the package's own version through its out parameter.
        /// </summary>
        private static readonly Version s_minimumCompatibleVersion = new Version(11, 0);
        /// <summary>
        /// Load's the file whether it's an import or recall and populates Components to handle view.
        /// Setting SelectedCompatibleCodePackage will fire identical call.
        /// </summary>
        private async void LoadCodePackage(string filePath, bool isImport)
        {
            // No await comes before this check, so the flag is set synchronously and a second call
            // made while a load awaits ProcessPCFiles returns at once.
            if (IsLoadingCodePackage)
            {
                return;
            }

            // Every load starts from a clean state: closing is blocked, compatibility and all
            // messages are reset, acceptance is cleared and old payloads are dropped.
            IsLoadingCodePackage = true;
            AllowClose = false;
            m_packageIsCompatible = false;
            PackageWarningMessage = string.Empty;
            PreSendDisclaimerMessage = Resources.DefaultPreSendDisclaimerMessage;
            BreakingChangeMessage = string.Empty;
            IsBreakingChangeAccepted = false;
            m_payloads.Clear();

            // Flags recording how far loading got: isLoaded once the file opens, loadedAndCopied
            // once TryLoad succeeds, copied once an import is stored in the cache.
            bool isLoaded = false;
            ICodePackageProperties codePackageProperties = null;
            string packageTitle = null;
            Version version = null;
            string codePackageName = null;
            bool loadedAndCopied = false;
            bool copied = false;
            try
            {
                // FileShare.Read lets other readers keep the file open while it is parsed.
                using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Set before parsing, so a file that opens but fails TryLoad still counts as
                    // loaded and reaches the not-valid branch below.
                    isLoaded = true;
                    if (Qualefen.Chp.CodePackage.CodePackage.TryLoad(fs, s_minimumCompatibleVersion, out m_codePackage, out version))
                    {
                        codePackageProperties = m_codePackage.Properties;
                        packageTitle = codePackageProperties.Title;
                        codePackageName = codePackageProperties.MetadataName;
                        loadedAndCopied = true;
                        if (isImport)
                        {
                            // Only imports go into the cache, filed under the package title; a
                            // false result sends the load to the failed-import branch.
                            copied = m_codePackageCache.Add(filePath, packageTitle);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // An IOException from File.Open leaves isLoaded false and leads to the reset
                // branch; the parse exceptions below leave isLoaded true with loadedAndCopied
                // false, so the file is reported as not valid.
                Log.Add(Severity.Warning, s_source, $"Failed to open code package: {{0}}", ex);
                MessageBox.Show(Application.Current.MainWindow, Resources.UnableToOpenCodeFile, Resources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (CodePackageException ex)
            {
                Log.Add(Severity.Warning, s_source, $"Code package corrupt: {{0}}", ex);
                MessageBox.Show(Application.Current.MainWindow, Resources.CodeFileNotValid, Resources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (FileFormatException ex)
            {
                Log.Add(Severity.Warning, s_source, $"Code package corrupt: {{0}}", ex);
                MessageBox.Show(Application.Current.MainWindow, Resources.CodeFileNotValid, Resources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (AggregateException ex)
            {
                Log.Add(Severity.Warning, s_source, $"Code package corrupt: {{0}}", ex);
                MessageBox.Show(Application.Current.MainWindow, Resources.CodeFileNotValid, Resources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Defaults to true so a package without a disclaimer proceeds; Cancel on a shown
            // disclaimer sends the load to the reset branch.
            var showDisclaimer = true;
            // If code package loaded successfully and is not empty, show disclaimer (if present)
            if (isLoaded && m_codePackage != null && !string.IsNullOrEmpty(m_codePackage.Disclaimer))
            {
                showDisclaimer = MessageBox.Show(Application.Current.MainWindow, m_codePackage.Disclaimer, Resources.Title_Disclaimer, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;
            }

            if (isLoaded && showDisclaimer)
            {
                // For an import the cache copy must have succeeded; for a recall copied stays
                // false, so isImport == copied holds and only the TryLoad result matters.
                if (loadedAndCopied && isImport == copied)
                {
                    ICodePackageData newCompatibleCodePackage = null;
                    // An incompatible package gets no components or payloads and is reported with
                    // its version as major.minor, e.g. "10.4".
                    if (m_codePackage.IsCompatible)
                    {
                        // Components must be rebuilt before ProcessCodeFiles, which pairs each
                        // payload with these view models.
                        PopulateComponents();

                        foreach (KeyValuePair<CodeLoadingPayload, IEnumerable<DeviceComponentViewModel>> kvp in CodeLoadingHelper.ProcessCodeFiles(this, Components, m_codePackage))
                        {
                            m_payloads[kvp.Key] = kvp.Value.ToList();
                        }

                        // PC-side files are processed on a worker thread; IsLoadingCodePackage
                        // stays true meanwhile, so other loads are refused until the rest of the
                        // method has run.
                        await Task.Run(() =>
                        {
                            CodeLoadingHelper.ProcessPCFiles(m_codePackage);
                        });

                        // A package can load yet still not suit this device; then only a warning
                        // naming the package is set and m_packageIsCompatible stays false.
                        if (Device.IsFirmwarePackageCompatible(codePackageProperties))
                        {
                            if (isImport)
                            {
                                // A little clean-up
                                ICodePackageData itemToRemove = m_compatibleCodePackages.FirstOrDefault(c => c.Title == packageTitle);
                                // Removing the entry with the same title makes a re-import replace
                                // the earlier list entry instead of adding a duplicate.
                                if (itemToRemove != null)
                                {
                                    m_compatibleCodePackages.Remove(itemToRemove);
                                }

                                // The new entry points at the imported file path and is stamped
                                // with the current local time.
                                newCompatibleCodePackage = new CodePackageData(packageTitle, filePath, version, codePackageName, codePackageProperties.MetadataVersion, DateTime.Now, codePackageProperties.AuxiliaryDevices);
                                m_compatibleCodePackages.Add(newCompatibleCodePackage);
                            }

                            m_packageIsCompatible = true;
                            // The default disclaimer set at the start stays unless the manifest
                            // supplies its own.
                            if (!string.IsNullOrEmpty(m_codePackage.Manifest.PreSendDisclaimerMessage))
                            {
                                PreSendDisclaimerMessage = m_codePackage.Manifest.PreSendDisclaimerMessage;
                            }

                            // If manifest specifies a breaking change version, compare against that and the device's app version
                            if (m_codePackage.Manifest.BreakingChange?.Version != null)
                            {
                                // Only the numeric part of the device's application version is compared
                                // against the breaking change version.
                                var match = s_versionRegEx.Match(Device.ApplicationVersion);
                                if (match.Success && Version.TryParse(match.Value, out Version appVersion))
                                {
                                    // Remove the Revision of the app version for autocoding devices, whose reported
                                    // major.minor.build matches the calibration firmware numbering.
                                    if (Device.DeviceInfo.IsAutoCoding && appVersion.Build >= 0)
                                    {
                                        appVersion = new Version(appVersion.Major, appVersion.Minor, appVersion.Build);
                                    }

                                    // Only an older device version sets the message; an equal or
                                    // newer one, or a version string that does not parse, leaves
                                    // it empty and UpdateCommands asks for no acceptance.
                                    if (appVersion < m_codePackage.Manifest.BreakingChange.Version)
                                    {
                                        BreakingChangeMessage = m_codePackage.Manifest.BreakingChange.Message;
                                    }
                                }
                            }
                        }
                        else if (codePackageName != null)
                        {
                            PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Resources.ImportFile_IncompatibleDevice, codePackageName);
                        }
                    }
                    else
                    {
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Resources.ImportFile_IncompatibleCalToolVersion, version.ToString(2));
                    }

                    // For imports, the list either makes the new entry current or shows the title
                    // as incompatible, which also clears the selection.
                    if (isImport)
                    {
                        if (newCompatibleCodePackage != null)
                        {
                            m_compatibleCodePackagesView.MoveCurrentTo(newCompatibleCodePackage);
                        }
                        else
                        {
                            IncompatibleCodePackage = packageTitle;
                        }
                    }
                }
                else
                {
                    if (loadedAndCopied)
                    {
                        // Loaded, but the import into the package cache failed
                        IncompatibleCodePackage = packageTitle;
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Resources.CodeFileNotValid);
                    }
                    else  // The file could not be loaded as a code package
                    {
                        // No title is known for a file that did not load, so its path is displayed
                        // instead.
                        IncompatibleCodePackage = filePath;
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Resources.CodeFileNotValid);
                    }
                }
            }
            else  // No codepackage was generated or disclaimer failed, reset.
            {
                // Components are rebuilt from the device so no rows from a rejected package
                // remain.
                PopulateComponents();
                // Queued on the dispatcher instead of set inline: a recall load runs inside the
                // SelectedCompatibleCodePackage setter, and this reset then takes effect after
                // that setter has finished and raised its notification.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    SelectedCompatibleCodePackage = null;
                }));
            }

            // Reached after every outcome handled above, re-enabling closing.
            IsLoadingCodePackage = false;
            AllowClose = true;
        }

        /// <summary>
        /// Hands the loaded package, components and payloads to a modal status window. The main
        /// window is collapsed while it runs and closed once it returns.
        /// </summary>
        private void Update()
        {
            UpdateDeviceFirmwareStatusViewModel viewModel = new UpdateDeviceFirmwareStatusViewModel(Device, m_codePackage, Components, m_payloads);
            // The handler is attached only for the life of the modal dialog and removed after
            // ShowDialog returns.
            viewModel.Closed += UpdateDeviceFirmwareStatusViewModel_Closed;
            UpdateDeviceFirmwareStatusView view = new UpdateDeviceFirmwareStatusView();
            view.Owner = Application.Current.MainWindow;
            view.DataContext = viewModel;

            // Called before ShowDialog, which blocks until the status window closes.
            viewModel.Update();
            Application.Current.MainWindow.Visibility = Visibility.Collapsed;
            view.ShowDialog();
            viewModel.Closed -= UpdateDeviceFirmwareStatusViewModel_Closed;

            // Firmware update process is complete - close the Connect window
            Application.Current.MainWindow.Close();
        }

        private void UpdateDeviceFirmwareStatusViewModel_Closed(object sender, EventArgs e)
        {
            // Disposing here is skipped while a package load holds AllowClose false.
            if (AllowClose)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Called for its side effects as well as its answer: every call re-marks differing
        /// components and re-checks prerequisites. Example: a compatible package with one component
        /// to update, no prerequisite and a breaking-change message returns false until
        /// IsBreakingChangeAccepted is set, then true.
        /// </summary>
        private bool UpdateCommands()
        {
            CheckVersions();
            CheckDeviceMeetsPrerequisiteConditions();
            if (m_codePackage != null && Device != null && Device.CanUpdateFirmware)
            {
                // Update is allowed only when no operation exists or the operation is still before
                // initialization.
                if (Operation == null || Operation.Step == UpdateFirmwareStep.BeforeInitialize)
                {
                    // At least one component must need updating.
                    if (m_packageIsCompatible && Components.Any(vm => vm.ShouldUpdate))
                    {
                        // A prerequisite blocks only when one is present and its check failed.
                        if (m_codePackage.Prerequisite == null || !PrerequisiteConditionsNotMet)
                        {
                            return string.IsNullOrEmpty(BreakingChangeMessage) || IsBreakingChangeAccepted;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marks the components whose versions differ from the code package provided.
        /// </summary>
        private void CheckVersions()
        {
            // Carries whether the OS payload differs into a CODE payload enumerated after it;
            // sections other than OS and CODE neither read nor change it.
            bool prevSectionIsCodeContainer = false;
            foreach (KeyValuePair<CodeLoadingPayload, List<DeviceComponentViewModel>> kvp in m_payloads)
            {
                // A false result from VerifyDeviceComponents counts as a difference; the device's
                // own component list is checked, not Components.
                bool areVersionsDifferent = !kvp.Key.VerifyDeviceComponents(Device.Components, m_deviceLogEntryName, null, null);
                string section = kvp.Key.Section;
                switch (section)
                {
                    case "OS":
                        prevSectionIsCodeContainer = areVersionsDifferent;
                        break;

                    case "CODE":
                        // If the OS section is different, CODE must become different also.
                        if (prevSectionIsCodeContainer)
                        {
                            areVersionsDifferent = true;
                        }
                        break;
                }


                // Every view model grouped under the payload gets the same flag.
                foreach (DeviceComponentViewModel vm in kvp.Value)
                {
                    vm.VersionsDiffer = areVersionsDifferent;
                }
            }
        }

        /// <summary>
        /// Sets PrerequisiteConditionsNotMet from the component named by the package's
        /// prerequisite; no package or no prerequisite counts as met.
        /// </summary>
        private void CheckDeviceMeetsPrerequisiteConditions()
        {
            if (m_codePackage != null && m_codePackage.Prerequisite != null)
            {
                // SingleOrDefault throws if two components share that name.
                var existingVersion = Components.SingleOrDefault(d => d.Name == m_codePackage.Prerequisite.CodeFileName);

                // Failed to retrieve the version so let the user know that this device doesn't meet the prereqs
                if (existingVersion == null)
                {
                    PrerequisiteConditionsNotMet = true;
                    // A placeholder row is added to Components so the missing component is shown
                    // with the required version range.
                    var vm = new DeviceComponentViewModel(this, m_codePackage.Prerequisite.CodeFileName, Resources.Error_ComponentNotFound);
                    vm.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                    Components.Add(vm);
                }
                else if (existingVersion.Version != null)
                {
                    // A parsed Version is preferred; the text description is checked only when no
                    // Version is present, and a component with neither counts as meeting the
                    // prerequisite.
                    if (!m_codePackage.VersionMeetsPrerequisites(existingVersion.Version))
                    {
                        PrerequisiteConditionsNotMet = true;
                        existingVersion.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                    }
                    else
                    {
                        PrerequisiteConditionsNotMet = false;
                    }
                }
                else if (existingVersion.VersionDescription != null)
                {
                    if (!m_codePackage.VersionMeetsPrerequisites(existingVersion.VersionDescription))
                    {
                        PrerequisiteConditionsNotMet = true;
                        existingVersion.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                    }
                    else
                    {
                        PrerequisiteConditionsNotMet = false;
                    }
                }
                else
                {
                    PrerequisiteConditionsNotMet = false;
                }
            }
            else
            {
                PrerequisiteConditionsNotMet = false;
            }
        }

        /// <summary>
        /// Derives the display state from the device flags. Example: connected but to a different
        /// port, with a known machine name, shows "Connected to: " plus that name and leaves
        /// IsConnected false. Only the connected-here case refills Components, so a
        /// ComponentsChanged event while disconnected does not refresh the list.
        /// </summary>
        private void CheckDeviceConnectionStatus()
        {
            // Combines the device name with the IP address from its presence details.
            DeviceConnectionInfo = string.Format("{0} ({1})", Device.DeviceName, Device.DevicePresenceContext.Details.IPAddress);

            if (Device.IsConnected && Device.IsConnectedToADifferentPort)
            {
                ConnectionStatus = (Device.ConnectedMachineName != null) ? "Connected to: " + Device.ConnectedMachineName : m_connectedToDifferentApp;
                IsConnected = false;
            }
            else if (Device.IsConnected && !Device.IsConnectedToADifferentPort)
            {
                ConnectionStatus = m_connected;
                IsConnected = true;
                PopulateComponents();
            }
            else
            {
                ConnectionStatus = m_connecting;
                IsConnected = false;
            }
        }

        /// <summary>
        /// All four device handlers re-run the same status check, whichever property changed.
        /// </summary>
        private void Device_ConnectedMachineNameChanged(object sender, EventArgs e)
        {
            CheckDeviceConnectionStatus();
        }

        private void Device_IsConnectedToADifferentPortChanged(object sender, EventArgs e)
        {
            CheckDeviceConnectionStatus();
        }

        private void Device_ComponentsChanged(object sender, EventArgs e)
        {
            CheckDeviceConnectionStatus();
        }

        private void Device_IsConnectedChanged(object sender, EventArgs e)
        {
            CheckDeviceConnectionStatus();
        }

        /// <summary>
        /// Does nothing while a load holds AllowClose false; otherwise closes the window, then
        /// disposes this view model, which raises Close.
        /// </summary>
        private void CloseDialog(Window window)
        {
            if (AllowClose)
            {
                window.Close();
                Dispose();
            }
        }

        /// <summary>
        /// Builds a path under the roaming application data folder from s_companyName and
        /// "CalTool"; CreateDirectory creates missing parts and leaves an existing folder as it is.
        /// </summary>
        private static string CreateHiddenStore()
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string path = Path.Combine(appDataFolder, s_companyName, "CalTool");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

/*
 * Drives a firmware-update dialog for one device. It shows the device's components as rows and
 * lets the user pick a cached compatible code package or import a file. LoadCodePackage resets the
 * dialog state, opens and vets the package, and matches its payloads to the rows in m_payloads. It
 * then runs the package's PC and metadata steps on worker tasks and sets the warning, disclaimer
 * and breaking-change texts. UpdateCommands recomputes version differences, prerequisite state and
 * whether Update and Close are enabled, and nearly every state change calls it. Update hands
 * m_codePackage, Components and m_payloads to a modal status window, and Dispose must be called to
 * unhook the device's ComponentsChanged handler.
 */
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication.Connectivity;
using DordaVio.Toolset.Metadata;
using Qualefen.Chp.FirmwareUpdate;
using Microsoft.Win32;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;
using Version = System.Version;

namespace DordaVio.Toolset.Shell.Devices
{
    public class UpdateDeviceFirmwareViewModel : NotifyPropertyChangedBase, IForceFirmwareUpdate, IDisposable
    {
        #region Fields

        private static readonly Regex s_versionRegEx = new Regex(@"(?<version>\d+(?:\.\d+){1,3})");
        /// <summary>
        /// A 0.0 version; rows with this version and an empty description are treated as components
        /// whose details have not been read yet in Device_ComponentsChanged.
        /// </summary>
        private static readonly Version s_defaultComponentVersion = new Version();
        /// <summary>
        /// Passed to each payload's VerifyDeviceComponents call in CheckVersions.
        /// </summary>
        private readonly string m_deviceLogEntryName;
        /// <summary>
        /// The package from the most recent load attempt that got as far as TryLoad; Update and all
        /// the gating checks read it.
        /// </summary>
        private Qualefen.Chp.CodePackage.CodePackage m_codePackage;
        private string m_packageWarningMessage;
        private string m_preSendDisclaimerMessage;
        private string m_breakingChangeMessage;
        /// <summary>
        /// Reset to false at the start of every load and set true only once the package passes both
        /// the toolset and the device compatibility checks; UpdateCommands keeps Update disabled
        /// while it is false.
        /// </summary>
        private bool m_packageIsCompatible;
        /// <summary>
        /// False for the whole of a load; UpdateCommands copies its inverse into
        /// CloseDialogCommand.IsExecuteDisabled.
        /// </summary>
        private bool m_allowClose = true;
        private bool m_isLoadingCodePackage;
        private ICodePackageData m_selectedCompatibleCodePackage;
        private string m_incompatibleCodePackage;
        private readonly CodePackageCache m_codePackageCache;
        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly ObservableCollection<ICodePackageData> m_compatibleCodePackages;
        /// <summary>
        /// Maps each package payload to the component rows it targets. It is cleared at the start
        /// of each load, filled from CodeLoadingHelper.ProcessCodeFiles, read by CheckVersions and
        /// handed to the status view model by Update.
        /// </summary>
        private readonly Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>> m_payloads = new Dictionary<CodeLoadingPayload, List<DeviceComponentViewModel>>();
        private bool m_prerequisiteConditionsNotMet;
        private bool m_isBreakingChangeAccepted;
        private readonly ListCollectionView m_compatibleCodePackagesView;
        /// <summary>
        /// These argument objects are built once in the constructor and reused for every change
        /// notification of their property.
        /// </summary>
        private readonly PropertyChangedEventArgs m_allowCloseChangedArgs;
        private readonly PropertyChangedEventArgs m_packageWarningMessageChangedArgs;
        private readonly PropertyChangedEventArgs m_preSendDisclaimerMessageChangedArgs;
        private readonly PropertyChangedEventArgs m_breakingChangeMessageChangedArgs;
        private readonly PropertyChangedEventArgs m_isLoadingCodePackageChangedArgs;
        private readonly PropertyChangedEventArgs m_selectedCompatibleCodePackageChangedArgs;
        private readonly PropertyChangedEventArgs m_incompatibleCodePackageChangedArgs;
        private readonly PropertyChangedEventArgs m_prerequisiteConditionsNotMetChangedArgs;
        private readonly PropertyChangedEventArgs m_isBreakingChangeAcceptedChangedArgs;
        /// <summary>
        /// Log source tag for warnings written by LoadCodePackage.
        /// </summary>
        private const string s_source = "UpdateActiveDeviceViewModel";
        /// <summary>
        /// Update looks up the open dialog window by this Name so it can minimise it and later
        /// close it.
        /// </summary>
        private const string s_updateFirmwareWindowName = "UpdateFirmware";
        /// <summary>
        /// Shell verb that ProcessMetadataFile requires to be registered for the metadata file's
        /// extension before it starts a process.
        /// </summary>
        private const string s_metadataFileVerb = "install";

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Order matters here: the commands must exist before UpdateCommands runs, because it
        /// writes their IsExecuteDisabled flags, and Components must exist before
        /// PopulateComponents fills it. deviceNameCache is not null-checked, but LoadCodePackage
        /// uses it whenever a package names its metadata.
        /// </summary>
        public UpdateDeviceFirmwareViewModel(IFirmwareUpdateableDevice device, string deviceLogEntryName, CodePackageCache codePackageCache, IDeviceNameCache deviceNameCache)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(deviceLogEntryName))
                throw new ArgumentNullException(nameof(deviceLogEntryName));
            if (codePackageCache == null)
                throw new ArgumentNullException(nameof(codePackageCache));
            Device = device;
            // Unhooked again in Dispose(bool).
            Device.ComponentsChanged += Device_ComponentsChanged;
            m_deviceLogEntryName = deviceLogEntryName;
            m_codePackageCache = codePackageCache;
            m_deviceNameCache = deviceNameCache;
            m_allowCloseChangedArgs = new PropertyChangedEventArgs(nameof(AllowClose));
            m_packageWarningMessageChangedArgs = new PropertyChangedEventArgs(nameof(PackageWarningMessage));
            m_preSendDisclaimerMessageChangedArgs = new PropertyChangedEventArgs(nameof(PreSendDisclaimerMessage));
            m_breakingChangeMessageChangedArgs = new PropertyChangedEventArgs(nameof(BreakingChangeMessage));
            m_isLoadingCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(IsLoadingCodePackage));
            m_selectedCompatibleCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(SelectedCompatibleCodePackage));
            m_incompatibleCodePackageChangedArgs = new PropertyChangedEventArgs(nameof(IncompatibleCodePackage));
            m_prerequisiteConditionsNotMetChangedArgs = new PropertyChangedEventArgs(nameof(PrerequisiteConditionsNotMet));
            m_isBreakingChangeAcceptedChangedArgs = new PropertyChangedEventArgs(nameof(IsBreakingChangeAccepted));
            ImportCodeFileCommand = new ParameterlessCommand(ImportCodeFile);
            UpdateCommand = new ParameterlessCommand(Update);
            CloseDialogCommand = new ParameterCommand<Window>(CloseDialog);
            // Every load resets the disclaimer to this default before a package manifest can
            // override it.
            PreSendDisclaimerMessage = DevicesResources.DefaultPreSendDisclaimerMessage;
            Components = new ObservableCollection<DeviceComponentViewModel>();
            PopulateComponents();
            // No package is loaded yet, so m_codePackage is null and this pass leaves Update
            // disabled.
            UpdateCommands();
            m_compatibleCodePackages = new ObservableCollection<ICodePackageData>(m_codePackageCache.GetCompatibleCodePackages(Device));
            // The default view is the instance that bindings to this collection share, so its sort
            // order and current item are what the bound list shows.
            m_compatibleCodePackagesView = CollectionViewSource.GetDefaultView(m_compatibleCodePackages) as ListCollectionView;
            m_compatibleCodePackagesView.CustomSort = new CodePackageDataComparer();
            // Puts the view before its first item, so no package is current when the dialog opens.
            m_compatibleCodePackagesView.MoveCurrentTo(null);
        }

        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// This class has no finalizer, so the only work is detaching from the device event; that
        /// work happens only when Dispose() passes true.
        /// </summary>
        private void Dispose(bool dispose)
        {
            if (dispose)
                Device.ComponentsChanged -= Device_ComponentsChanged;
        }

        #endregion

        #region Properties

        public IFirmwareUpdateableDevice Device
        {
            get;
            private set;
        }

        public ObservableCollection<ICodePackageData> CompatibleCodePackages
        {
            get { return m_compatibleCodePackages; }
        }

        /// <summary>
        /// Gets whether the window can be closed.
        /// </summary>
        public bool AllowClose
        {
            get { return m_allowClose; }
            private set
            {
                if (Set(m_allowCloseChangedArgs, ref m_allowClose, value))
                    UpdateCommands();
            }
        }

        /// <summary>
        /// Gets the device components.
        /// </summary>
        public ObservableCollection<DeviceComponentViewModel> Components
        {
            get; private set;
        }

        public bool IsLoadingCodePackage
        {
            get { return m_isLoadingCodePackage; }
            private set { Set(m_isLoadingCodePackageChangedArgs, ref m_isLoadingCodePackage, value); }
        }

        /// <summary>
        /// A non-null selection clears IncompatibleCodePackage and starts loading the package
        /// straight away; a null selection only clears the field. The field is assigned before the
        /// load because LoadSelectedCompatibleCodePackage reads its FilePath. The two setters
        /// cannot loop: choosing P sets IncompatibleCodePackage to "", and an empty value does not
        /// touch the selection.
        /// </summary>
        public ICodePackageData SelectedCompatibleCodePackage
        {
            get { return m_selectedCompatibleCodePackage; }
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

        /// <summary>
        /// Holds the title or path of a package that failed its checks. A non-empty value clears
        /// SelectedCompatibleCodePackage, and the null that this writes does not come back here.
        /// </summary>
        public string IncompatibleCodePackage
        {
            get { return m_incompatibleCodePackage; }
            private set
            {
                if (m_incompatibleCodePackage != value)
                {
                    m_incompatibleCodePackage = value;
                    if (!string.IsNullOrEmpty(value))
                        SelectedCompatibleCodePackage = null;
                    OnPropertyChanged(m_incompatibleCodePackageChangedArgs);
                }
            }
        }

        /// <summary>
        /// Gets the operation.
        /// </summary>
        public UpdateFirmwareOperation Operation { get; private set; }

        /// <summary>
        /// Gets or sets whether the firmware update should be forced.
        /// </summary>
        public bool ForceUpdate
        {
            // Backed by the shared application settings rather than a field, so the value is
            // shared with every other reader of Settings.Default.ForceUpdateFirmware.
            get { return Settings.Default.ForceUpdateFirmware; }
            set
            {
                if (Settings.Default.ForceUpdateFirmware != value)
                {
                    Settings.Default.ForceUpdateFirmware = value;
                    OnForceUpdateChanged();
                }
            }
        }
        public event EventHandler ForceUpdateChanged;
        /// <summary>
        /// Raises ForceUpdateChanged and then recomputes command state, because the flag can change
        /// which rows need an update.
        /// </summary>
        private void OnForceUpdateChanged()
        {
            if (ForceUpdateChanged != null)
                ForceUpdateChanged(this, EventArgs.Empty);
            UpdateCommands();
        }

        /// <summary>
        /// Raised by Update after the status dialog closes, when its Ethernet operation reports
        /// that the device must be removed and re-added.
        /// </summary>
        public event EventHandler DeviceReinitializationRequired;

        /// <summary>
        /// Gets whether the device does not meet the code file prerequisite conditions.
        /// </summary>
        public bool PrerequisiteConditionsNotMet
        {
            get { return m_prerequisiteConditionsNotMet; }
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
        /// The user's acknowledgement of BreakingChangeMessage. Each load resets it to false, and
        /// changing it re-evaluates whether Update is enabled.
        /// </summary>
        public bool IsBreakingChangeAccepted
        {
            get { return m_isBreakingChangeAccepted; }
            set
            {
                if (m_isBreakingChangeAccepted != value)
                {
                    m_isBreakingChangeAccepted = value;
                    OnPropertyChanged(m_isBreakingChangeAcceptedChangedArgs);
                    UpdateCommands();
                }
            }
        }
        /// <summary>
        /// The support contact comes from the application settings, so the text follows that
        /// setting each time it is read.
        /// </summary>
        public static string PrerequisiteConditionsNotMetError
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, DevicesResources.Error_PrerequisiteConditionsNotMet, Settings.Default.SupportRepresentative);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds the rows from the device's current components.
        /// </summary>
        private void PopulateComponents()
        {
            Components.Clear();
            foreach (IFirmwareUpdateDeviceComponent component in Device.Components)
                Components.Add(new DeviceComponentViewModel(this, component));
        }

        /// <summary>
        /// A payload whose VerifyDeviceComponents returns false counts as changed, and every row
        /// linked to it gets VersionsDiffer set to match. For example, if the OS payload fails
        /// verification, osComponentsChanged becomes true; a CODE payload that verifies unchanged
        /// is then still marked as differing. That forcing applies only when the OS entry is
        /// enumerated before the CODE entry in m_payloads.
        /// </summary>
        private void CheckVersions()
        {
            var osComponentsChanged = false;
            foreach (KeyValuePair<CodeLoadingPayload, List<DeviceComponentViewModel>> viewModelLink in m_payloads)
            {
                var versionChanged = !viewModelLink.Key.VerifyDeviceComponents(Device.Components.Cast<IFirmwareUpdateDeviceComponent>(),
                    m_deviceLogEntryName, null, null);
                var pcFileName = viewModelLink.Key.Section;
                switch (pcFileName)
                {
                    //OS components are used by the LML and toolset to determine what features are available. If they are
                    //updated, after we update the FPGA we should remove and re-add the device to the active devices list
                    case "OS": osComponentsChanged = versionChanged; break;
                    case "CODE": if (osComponentsChanged) versionChanged = true; break;
                }

                foreach (var vm in viewModelLink.Value)
                    vm.VersionsDiffer = versionChanged;
            }
        }

        /// <summary>
        /// Swaps each placeholder row (0.0 version, empty description) whose name matches a device
        /// component for a new row that carries the device's version description and keeps the old
        /// row's new-version details. Version's == compares values, so any 0.0 version matches. The
        /// replacement is appended, so it moves to the end of the list.
        /// </summary>
        private void Device_ComponentsChanged(object sender, EventArgs e)
        {
            foreach (var deviceComponent in Device.Components)
            {
                //Never refresh inactive components
                var componentToUpdate = Components.FirstOrDefault(a => a.Name == deviceComponent.Name && a.Version == s_defaultComponentVersion &&
                                                                    a.VersionDescription == string.Empty);
                if (componentToUpdate != null)
                {
                    //This component has not been updated yet
                    var newViewModel = new DeviceComponentViewModel(this, deviceComponent.Name, deviceComponent.VersionDescription);
                    newViewModel.SetNewVersionDetails(componentToUpdate.NewVersion, componentToUpdate.NewVersionDescription);
                    if (Components.Remove(componentToUpdate))
                    {
                        Components.Add(newViewModel);
                    }
                }
            }
            UpdateCommands();
        }
        #region Import Code File Command

        public ParameterlessCommand ImportCodeFileCommand { get; private set; }

        /// <summary>
        /// The dialog filter is built from the package file extension. Only an OK result loads the
        /// file, and that load is flagged as an import so the cache and title checks apply.
        /// </summary>
        private void ImportCodeFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = String.Format(CultureInfo.CurrentCulture,
                    DevicesResources.Filter_CodeFileImport,
                    Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod),
                FilterIndex = 0,
                Title = DevicesResources.Title_UpdateActiveDeviceStartDialog,
                Multiselect = false
            };

            bool? result = dlg.ShowDialog();

            if (result == true)
                LoadCodePackage(dlg.FileName, true);

            // LoadCodePackage returns at its first await, so this pass can run before the load
            // finishes; the AllowClose reset at the end of the load triggers another pass.
            UpdateCommands();
        }

        /// <summary>
        /// Callers reach this only with a non-null selection, because the
        /// SelectedCompatibleCodePackage setter checks for null first.
        /// </summary>
        private void LoadSelectedCompatibleCodePackage()
        {
            LoadCodePackage(m_selectedCompatibleCodePackage.FilePath, false);
            UpdateCommands();
        }

        /// <summary>
        /// Runs as async void on the UI thread. It returns to the caller at the first await, and
        /// the continuations resume on the UI thread. A request that arrives while
        /// IsLoadingCodePackage is true is ignored. Errors from opening or parsing the file are
        /// logged and shown in a message box. The outcome flags then choose between accepting the
        /// package, warning that it is incompatible, or treating it as not a code package.
        /// </summary>
        private async void LoadCodePackage(string filePath, bool isImport)
        {
            if (!IsLoadingCodePackage)
            {
                IsLoadingCodePackage = true;
                // The false-to-true change of AllowClose at the end of the load triggers a final
                // UpdateCommands pass with the new package.
                AllowClose = false;
                m_packageIsCompatible = false;
                PackageWarningMessage = string.Empty;
                PreSendDisclaimerMessage = DevicesResources.DefaultPreSendDisclaimerMessage;
                BreakingChangeMessage = string.Empty;
                IsBreakingChangeAccepted = false;
                // Payloads from the previous package must not reach CheckVersions or Update.
                m_payloads.Clear();
                var fileOpened = false;
                ICodePackageProperties properties = null;
                string title = null;
                Version minimumToolsetVersion = null;
                MetadataKey metadataKey = null;
                var packageLoaded = false;
                var titleUnique = false;
                try
                {
                    // FileShare.Read still lets other readers open the same file while it is being
                    // parsed.
                    using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        fileOpened = true;
                        // minimumToolsetVersion is still read later when this returns false, to
                        // decide whether the file needs a newer toolset.
                        if (Ethernet.CodeLoading.CodePackage.TryLoad(stream, out m_codePackage, out minimumToolsetVersion))
                        {
                            properties = m_codePackage.Properties;
                            title = properties.Title;
                            if (properties.MetadataName != null && properties.MetadataVersion != null)
                            {
                                // A key is built only when both the metadata name and version are
                                // present; the name is first mapped through the device name cache.
                                metadataKey = new MetadataKey(m_deviceNameCache.GetDeviceName(properties.MetadataName), properties.MetadataVersion);
                            }
                            packageLoaded = true;
                            // Only imports are added to the cache, and the result records whether
                            // the title was not already taken.
                            if (isImport)
                                titleUnique = m_codePackageCache.Add(filePath, title);
                        }
                    }
                }
                catch (IOException e)
                {
                    Log.Add(Severity.Warning, s_source, "Failed to open code package: {0}", e);
                    MessageBox.Show(Application.Current.MainWindow, DevicesResources.UnableToOpenCodeFile, DevicesResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (CodePackageException e)
                {
                    Log.Add(Severity.Warning, s_source, "Code package corrupt: {0}", e);
                    MessageBox.Show(Application.Current.MainWindow, DevicesResources.CodeFileNotValid, DevicesResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (FileFormatException e)
                {
                    Log.Add(Severity.Warning, s_source, "Code package corrupt: {0}", e);
                    MessageBox.Show(Application.Current.MainWindow, DevicesResources.CodeFileNotValid, DevicesResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (AggregateException e)
                {
                    Log.Add(Severity.Warning, s_source, "Code package corrupt: {0}", e);
                    MessageBox.Show(Application.Current.MainWindow, DevicesResources.CodeFileNotValid, DevicesResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                bool accepted = true;
                // Only an opened package with a disclaimer prompts. Customer toolsets refuse to
                // send such packages outright; other builds require OK on the disclaimer box.
                if (fileOpened && m_codePackage != null && !string.IsNullOrEmpty(m_codePackage.Disclaimer))
                {
                    if (Settings.Default.IsCustomerToolset)
                    {
                        MessageBox.Show(Application.Current.MainWindow, string.Format(CultureInfo.CurrentCulture, DevicesResources.Error_NoPermissionToSendPackage, Settings.Default.SupportRepresentative),
                            DevicesResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                        accepted = false;
                    }
                    else
                        accepted = MessageBox.Show(Application.Current.MainWindow, m_codePackage.Disclaimer, DevicesResources.Title_Disclaimer,
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
                }

                // A refused disclaimer skips everything here. m_packageIsCompatible then stays
                // false from the reset, so Update remains disabled even though m_codePackage holds
                // the refused package.
                if (fileOpened && accepted)
                {
                    //An imported package must have a title that is unique in the cache
                    if (packageLoaded && isImport == titleUnique)
                    {
                        ICodePackageData importedCompatiblePackage = null;
                        if (m_codePackage.IsCompatible)
                        {
                            //No checks for matching package name and device version since the device is part of the
                            //dialog and those checks are made when loading the device
                            PopulateComponents();

                            //Check what is in to our data to the device components
                            foreach (KeyValuePair<CodeLoadingPayload, IEnumerable<DeviceComponentViewModel>> payload in CodeLoadingHelper.ProcessCodeFiles(this, Components, m_codePackage))
                                m_payloads[payload.Key] = payload.Value.ToList();

                            // The PC-file step and the metadata step run one after the other off
                            // the UI thread. A failure in either is only logged, and a failure in
                            // the PC-file step also skips the metadata step.
                            try
                            {
                                //Process PC files as API DLLs are not necessarily CAB files
                                await Task.Run(() =>
                                {
                                    CodeLoadingHelper.ProcessPCFiles(m_codePackage);
                                });

                                // Update FPGA based metadata if required.
                                await Task.Run(() =>
                                {
                                    // This can block until an external handler process exits, and
                                    // the dialog stays in its loading state until then.
                                    ProcessMetadataFile();
                                });
                            }
                            catch (Exception e)
                            {
                                Log.Add(Severity.Warning, s_source, "Failed to process code package PC or metadata files: {0}", e);
                            }

                            // Device compatibility is checked only after the toolset check passed;
                            // its failure branch only sets a warning and leaves
                            // m_packageIsCompatible false.
                            if (Device.IsFirmwarePackageCompatible(properties))
                            {
                                if (isImport)
                                {
                                    // Replacing any entry with the same title keeps the list to
                                    // one entry per title, with the newest import's path and
                                    // details.
                                    var dupliateCompatiblePckage = m_compatibleCodePackages.FirstOrDefault(c => c.Title == title);
                                    if (dupliateCompatiblePckage != null)
                                        m_compatibleCodePackages.Remove(dupliateCompatiblePckage);
                                    importedCompatiblePackage = new CodePackageData(title, filePath, minimumToolsetVersion, metadataKey, DateTime.Now, properties.AuxiliaryDevices);
                                    m_compatibleCodePackages.Add(importedCompatiblePackage);
                                }
                                m_packageIsCompatible = true;
                                // An empty manifest message keeps the default disclaimer set at
                                // the start of the load.
                                if (!string.IsNullOrEmpty(m_codePackage.Manifest.PreSendDisclaimerMessage))
                                    PreSendDisclaimerMessage = m_codePackage.Manifest.PreSendDisclaimerMessage;

                                // Set breaking changes if device has breaking changes before this version.
                                if (m_codePackage.Manifest.BreakingChange?.Version != null)
                                {
                                    if (Device is IDevice device)
                                    {
                                        var match = s_versionRegEx.Match(device.ApplicationVersion);
                                        if (match.Success && Version.TryParse(match.Value, out var deviceVersion))
                                        {
                                            if (device.Key.IsAutoCoding)
                                            {
                                                // For auto-coding devices, the major part is
                                                // replaced by the metadata major split out of it,
                                                // while minor and build are kept and any revision is
                                                // dropped.
                                                deviceVersion = new Version(MetadataKey.SplitMetafileVersion(deviceVersion.Major).MetadataVersionMajor, deviceVersion.Minor, deviceVersion.Build);
                                            }
                                            // Version compares part by part from the major number,
                                            // so a device at 1.4.0 against a breaking version of
                                            // 2.0 shows the message, while 2.1.0 does not.
                                            if (deviceVersion < m_codePackage.Manifest.BreakingChange.Version)
                                            {
                                                BreakingChangeMessage = m_codePackage.Manifest.BreakingChange.Message;
                                            }
                                        }
                                    }
                                }
                            }
                            else //Package not compatible with device
                            {
                                // The warning names the resolved metafile name when there is one,
                                // falls back to the raw metadata name, and otherwise uses the
                                // generic no-metadata text.
                                if (metadataKey != null)
                                {
                                    PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, DevicesResources.ImportFile_IncompatibleDevice, metadataKey.MetafileName);
                                }
                                else if (m_codePackage.Properties.MetadataName != null)
                                {
                                    PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, DevicesResources.ImportFile_IncompatibleDevice, m_codePackage.Properties.MetadataName);
                                }
                                else
                                {
                                    PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, DevicesResources.ImportFile_IncompatibleDevice_NoMetadata);
                                }
                            }
                        }
                        else //Package not compatible with toolset
                            PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Toolset.Properties.Resources.ImportFile_IncompatibleToolsetVersion, minimumToolsetVersion.ToString(2));

                        // A compatible import becomes the view's current item. A rejected import
                        // is recorded as IncompatibleCodePackage, which also clears the selection.
                        if (isImport)
                        {
                            if (importedCompatiblePackage != null)
                                m_compatibleCodePackagesView.MoveCurrentTo(importedCompatiblePackage);
                            else
                                IncompatibleCodePackage = title;
                        }
                    }
                    else if (packageLoaded) //Imported package title is already in use
                    {
                        IncompatibleCodePackage = title;
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, DevicesResources.CodeFileNotValid);
                    }
                    else if (new Version(ApplicationDetails.ShortVersion) < minimumToolsetVersion) //Package needs a newer toolset
                    {
                        IncompatibleCodePackage = filePath;
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, Toolset.Properties.Resources.ImportFile_IncompatibleToolsetVersion, minimumToolsetVersion.ToString(2));
                    }
                    else //Package is not code or is corrupt
                    {
                        IncompatibleCodePackage = filePath;
                        PackageWarningMessage = string.Format(CultureInfo.CurrentCulture, DevicesResources.CodeFileNotValid);
                    }
                }
                else
                {
                    // Because the selection is reset through the dispatcher, the assignment runs
                    // after the current work completes rather than while a bound collection change
                    // is still being processed.
                    PopulateComponents();
                    //Do not interrupt collection enumeration
                    Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                    {
                        SelectedCompatibleCodePackage = null;
                    }));
                }
                IsLoadingCodePackage = false;
                // This is the second change of AllowClose during the load, and it recomputes
                // command state against the new package.
                AllowClose = true;
            }
        }
        /// <summary>
        /// Runs on a worker task. It copies the package's metadata file to a temp path, opens that
        /// file with the shell verb when the verb is registered, waits for the handler to exit, and
        /// deletes both temp files in every case.
        /// </summary>
        private void ProcessMetadataFile()
        {
            // No metadata file means nothing to do, most firmware won't obviously not have one.
            if (m_codePackage.Manifest.MetadataFile == null)
                return;

            var metadataFile = m_codePackage.Manifest.MetadataFile;
            // GetTempFileName creates an empty file, which the outer finally deletes.
            var tempFilename = Path.GetTempFileName();
            try
            {
                // Metadata Viewer appears to require extension, change the extension but keep the unique filename
                // part of the filename.
                var extension = Path.GetExtension(metadataFile.Path);
                // Only the extension changes, so for example tmpAB12.tmp with ".meta" becomes
                // tmpAB12.meta, a second file that the inner finally deletes.
                var tempMetadataFilename = Path.ChangeExtension(tempFilename, extension);
                // GetMetadataFileStream is reached through the Ethernet code package type, which
                // TryLoad produced.
                using (var fileStream = (m_codePackage as Ethernet.CodeLoading.CodePackage).GetMetadataFileStream())
                {
                    using (var tempMetadataStream = new FileStream(tempMetadataFilename, FileMode.Create))
                    {
                        fileStream.CopyTo(tempMetadataStream);
                    }
                }

                try
                {
                    // Open the metadata file through its shell verb, as if it were opened from Explorer.
                    var startInfo = new ProcessStartInfo(tempMetadataFilename)
                    {
                        Verb = s_metadataFileVerb,
                        UseShellExecute = true
                    };
                    // Verbs lists the verbs registered for the file's extension. Without the
                    // install verb, the method returns and the finally blocks still remove both
                    // files.
                    if (!startInfo.Verbs.Contains(startInfo.Verb))
                        return;

                    using (var process = new Process { StartInfo = startInfo })
                    {
                        // WaitForExit blocks the worker thread, not the UI, until the handler
                        // closes.
                        if (process.Start())
                            process.WaitForExit();
                    }
                }
                finally
                {
                    // Cleanup temp metadata file on the way out, there can be a while between the user starting this
                    // and moving out of this function if the user takes time to view the files.
                    tempMetadataFilename.TryDelete();
                }
            }
            finally
            {
                // Cleanup the tempFilename in all cases to avoid IO hoarding.
                tempFilename.TryDelete();
            }
        }

        public string PackageWarningMessage
        {
            get { return m_packageWarningMessage; }
            private set
            {
                Set(m_packageWarningMessageChangedArgs, ref m_packageWarningMessage, value);
            }
        }

        public string PreSendDisclaimerMessage
        {
            get { return m_preSendDisclaimerMessage; }
            private set
            {
                Set(m_preSendDisclaimerMessageChangedArgs, ref m_preSendDisclaimerMessage, value);
            }
        }

        /// <summary>
        /// A non-empty value keeps Update disabled until IsBreakingChangeAccepted is true.
        /// </summary>
        public string BreakingChangeMessage
        {
            get { return m_breakingChangeMessage; }
            private set
            {
                Set(m_breakingChangeMessageChangedArgs, ref m_breakingChangeMessage, value);
            }
        }

        #endregion

        #region Update Command

        public ParameterlessCommand UpdateCommand
        {
            get; private set;
        }

        /// <summary>
        /// Does nothing until a package has been loaded. It minimises the update dialog, starts the
        /// status operation, and then shows the status window modally. After that window closes, it
        /// raises reinitialisation if needed and closes this dialog.
        /// </summary>
        private void Update()
        {
            if (m_codePackage != null)
            {
                WindowCollection c = App.Current.Windows;
                Window w = null;
                for (int i = 0; i < c.Count; i++)
                {
                    if (c[i].Name == s_updateFirmwareWindowName)
                    {
                        w = c[i];
                        break;
                    }
                }
                // The status view model receives the same Components rows and payload map that
                // CheckVersions worked on, and it is disposed once its window closes.
                using (var viewModel = new UpdateDeviceFirmwareStatusViewModel(Device, m_codePackage, Components, m_payloads))
                {
                    var view = new UpdateDeviceFirmwareStatusView();
                    view.Owner = App.Current.MainWindow;
                    view.DataContext = viewModel;
                    w.WindowState = WindowState.Minimized;
                    // The update is started before ShowDialog, which blocks until the status
                    // window closes.
                    viewModel.Update();
                    view.ShowDialog();

                    // Remove and Re-add as FPGA or FPGA bundle has been updated, all ports etc. may have changed.
                    if (viewModel.Operation is UpdateEthernetFirmwareOperation ethernetOperation && ethernetOperation.RemoveAndReAddDevice)
                    {
                        DeviceReinitializationRequired?.Invoke(this, EventArgs.Empty);
                    }
                }

                if (w != null)
                    CloseDialogCommand.Execute(w);
            }
        }

        #endregion

        #region Close Dialog Command

        public ParameterCommand<Window> CloseDialogCommand
        {
            get; private set;
        }

        private void CloseDialog(Window window)
        {
            window.Close();
        }

        #endregion

        /// <summary>
        /// Called after nearly every state change. CheckVersions runs first so the rows'
        /// VersionsDiffer flags are current. The prerequisite check must run before the gate
        /// because the gate reads PrerequisiteConditionsNotMet. For example, a compatible package
        /// with one row to update and an unaccepted breaking change stays disabled until
        /// IsBreakingChangeAccepted is set, and that setter calls back here.
        /// </summary>
        private void UpdateCommands()
        {
            CheckVersions();
            CheckDeviceMeetsPrerequisiteConditions();
            var updateCommand = UpdateCommand;
            updateCommand.IsExecuteDisabled = (m_codePackage == null
                || Device == null || !Device.CanUpdateFirmware || (Operation != null && Operation.Step != UpdateFirmwareStep.Error)
                || !m_packageIsCompatible || !Components.Any(vm => vm.ShouldUpdate)
                || (m_codePackage.Prerequisite != null && PrerequisiteConditionsNotMet)
                || (!string.IsNullOrEmpty(BreakingChangeMessage) && !IsBreakingChangeAccepted));
            CloseDialogCommand.IsExecuteDisabled = !AllowClose;
        }

        /// <summary>
        /// Looks up the row named by the package prerequisite and sets PrerequisiteConditionsNotMet
        /// from its numeric version, or else from its text version. When no such row exists, it
        /// adds a placeholder row showing the required range. The lookup expects at most one row
        /// with that name, because SingleOrDefault throws when there are more.
        /// </summary>
        private void CheckDeviceMeetsPrerequisiteConditions()
        {
            if (m_codePackage != null && m_codePackage.Prerequisite != null)
            {
                var femCard = Components.SingleOrDefault(d => d.Name == m_codePackage.Prerequisite.CodeFileName);
                #region femCompParam == null
                if (femCard == null)
                {
                    /*Device did not have a matching code.
                     Add component to device components so user can be informed
                     why they cannot send this code file*/
                    PrerequisiteConditionsNotMet = true;
                    // Later passes find this placeholder by name instead of adding another, until
                    // PopulateComponents clears the rows.
                    var notFoundViewModel = new DeviceComponentViewModel(this, m_codePackage.Prerequisite.CodeFileName, DevicesResources.Error_ComponentNotFound);
                    notFoundViewModel.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                    Components.Add(notFoundViewModel);
                    return;
                }
                #endregion

                // The numeric version is checked in preference to the description whenever both
                // are present.
                if (femCard.Version != null)// Device Component FEM/Numeric Version
                {
                    #region Version Check
                    if (!m_codePackage.VersionMeetsPrerequisites(femCard.Version))
                    {
                        PrerequisiteConditionsNotMet = true;
                        // If a prereq condition is not met Min/Max version is displayed to the user
                        femCard.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                        return;
                    }
                    #endregion

                    PrerequisiteConditionsNotMet = false;
                    return;
                }
                else if (femCard.VersionDescription != null) // Device Component FEM/String Text Version
                {
                    /* Code Package will generally expect 
                     * (FemCustomization != null && !femCustomization.Equals(new FEMCard().CardCustomization,  StringComparison.InvariantCultureIgnoreCase))
                     * to return false as CheckDeviceMeetsPrerequisiteConditions is called before the FEM card's ReadLogicalIDCustomizationSuccess is updated.
                     * A better technical approach would be to not have the code package call Device.CheckUpdate 
                     * during ExecutablePayload.VerifyDeviceComponent until after the FEM card customization has been successfully
                     * read but this would introduce a lot of technical debt not concerning the toolset.*/
                    #region Text Version Check
                    if (!m_codePackage.VersionMeetsPrerequisites(femCard.VersionDescription))
                    {
                        PrerequisiteConditionsNotMet = true;
                        // If a prereq condition is not met Min/Max version is displayed to the user
                        femCard.SetPrerequisitesNotMet(m_codePackage.Prerequisite.MinVersion, m_codePackage.Prerequisite.MaxVersion);
                        return;
                    }
                    #endregion

                    PrerequisiteConditionsNotMet = false;
                    return;
                }
                // A matching row that has neither a version nor a description is treated as
                // meeting the prerequisite.
                PrerequisiteConditionsNotMet = false;
                return;
            }
            // No prereqs don't disable Update button 
            PrerequisiteConditionsNotMet = false;
        }
        #endregion
    }
}

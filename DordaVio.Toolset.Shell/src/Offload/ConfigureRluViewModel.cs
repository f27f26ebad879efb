/*
 * Drives a dialog in which the user picks a removable storage device and a folder on it, builds a
 * list of device configuration entries, and then runs an external formatter tool against that
 * device. Selecting a device or folder sets the collection's chunk size and total size, resolves
 * m_rluFilePath, and decides whether a stored configuration can be loaded. Add, Remove, Import and
 * Load change the DeviceConfigurationCollection model and the DeviceConfigurations view-model list
 * together, and each change ends by recomputing Confirm availability. Confirm exports the
 * collection to a temporary file, starts the tool with elevation or, if the user agrees, without
 * it, awaits its exit, and maps the exit code to a summary and a final format state. Folder errors
 * are reported through INotifyDataErrorInfo, while errors in the entries come from the
 * collection's own Errors list; both block Confirm.
 */
using Microsoft.Win32;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.RemovableStorage;
using DordaVio.Toolset.RemovableStorage.Manager;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// Only the Folder property is validated through INotifyDataErrorInfo here; errors in
    /// individual entries live in the collection and reach the view through ErrorMessages.
    /// </summary>
    public sealed class ConfigureRluViewModel : DialogViewModel, INotifyDataErrorInfo
    {
        #region Events

        /// <summary>
        /// Cached argument objects are reused for every notification. Their strings must match the
        /// property names exactly, because bindings match on the name.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_lastErrorChanged = new PropertyChangedEventArgs("LastError");
        private static readonly PropertyChangedEventArgs s_hasDevicesChanged = new PropertyChangedEventArgs("HasDevices");
        private static readonly PropertyChangedEventArgs s_emptyDeviceMessageVisibilityChanged = new PropertyChangedEventArgs("EmptyDeviceMessageVisibility");
        private static readonly PropertyChangedEventArgs s_selectedDeviceConfigurationChanged = new PropertyChangedEventArgs("SelectedDeviceConfiguration");
        private static readonly PropertyChangedEventArgs s_errorMessagesChanged = new PropertyChangedEventArgs("ErrorMessages");
        private static readonly PropertyChangedEventArgs s_totalSizeInGiBChanged = new PropertyChangedEventArgs("TotalSizeInGiB");
        private static readonly PropertyChangedEventArgs s_deviceDescriptionChanged = new PropertyChangedEventArgs("DeviceDescription");
        private static readonly PropertyChangedEventArgs s_errorMessagesVisibilityChanged = new PropertyChangedEventArgs("ErrorMessagesVisibility");
        private static readonly PropertyChangedEventArgs s_deviceConfigurationCorruptVisibilityChanged = new PropertyChangedEventArgs("DeviceConfigurationCorruptVisibility");
        private static readonly PropertyChangedEventArgs s_folderChanged = new PropertyChangedEventArgs("Folder");

        #endregion // Events

        #region Fields

        // Constants
        private const uint KiB = 1024u;
        /// <summary>
        /// 1048576 bytes; GiB below is 1073741824, which still fits in uint.
        /// </summary>
        private const uint MiB = KiB * KiB;
        private const uint GiB = KiB * MiB;
        /// <summary>
        /// Resolved against the directory of the executing assembly in OnConfirmCommand, so the
        /// tool must sit next to this assembly.
        /// </summary>
        private const string s_formatterTool = "RluFormatter.exe";
        /// <summary>
        /// Source name passed to Log.Add when an export fails with a general I/O error.
        /// </summary>
        private const string s_source = "RluConfiguration";
        /// <summary>
        /// Key into m_errors and the name raised in ErrorsChanged; it must equal the Folder
        /// property name so the binding picks up the validation message.
        /// </summary>
        private const string s_folderProperty = "Folder";

        // Formatting
        private DeviceConfigurationCollection m_deviceConfigurationCollection;
        /// <summary>
        /// Starts as Idle because it is the enum's first member. It moves to Formatting only inside
        /// OnConfirmCommand.
        /// </summary>
        private FormatState m_formatState;
        /// <summary>
        /// Status text shown while and after the formatter runs; OnConfirmCommand sets it at each
        /// step.
        /// </summary>
        private string m_formattingSummary;

        // Volume selection
        private RemovableStorageDevice m_selectedDevice;

        // Cancellation
        private CancellationTokenSource m_cancellationTokenSource;

        // Device Configurations
        private DeviceConfigurationViewModel m_selectedDeviceConfiguration;
        /// <summary>
        /// Set only when an import throws one of the caught parse exceptions, and cleared when the
        /// device changes or a new load starts. It feeds both EmptyDeviceMessageVisibility and
        /// DeviceConfigurationCorruptVisibility.
        /// </summary>
        private bool m_deviceConfigurationCorrupt;

        // Errors
        private readonly IDictionary<string, IList<string>> m_errors = new Dictionary<string, IList<string>>();

        // Loading
        private string m_rluFilePath;

        // Formatting Properties
        private string m_folder;

        /// <summary>
        /// Backing field whose setter also enables or disables the Load command, so it is changed
        /// only through the HasExistingDeviceConfigurations property.
        /// </summary>
        private bool m_hasExistingDeviceConfigurations;

        // Dispose Tracking
        private bool m_isDisposed = false;

        #endregion // Fields

        #region Construction

        /// <summary>
        /// The manager is dereferenced at once to subscribe, so a null argument makes construction
        /// throw.
        /// </summary>
        public ConfigureRluViewModel(RemovableStorageManager removableStorageManager)
        {
            // Starts with the default chunk size; OnSelectedDeviceChanged replaces it with the
            // device's block size once a device is chosen.
            m_deviceConfigurationCollection = new DeviceConfigurationCollection(DeviceConfigurationCollection.DefaultChunkSize);
            m_deviceConfigurationCollection.ErrorsChanged += m_deviceConfigurationCollection_ErrorsChanged;

            RemovableStorageManager = removableStorageManager;
            // Both subscriptions are removed in Dispose; without that, the manager would keep this
            // view model reachable.
            RemovableStorageManager.Devices.CollectionChanged += RemovableStorageManager_Devices_CollectionChanged;
            RemovableStorageManager.LastErrorChanged += RemovableStorageManager_LastErrorChanged;

            // OK stays disabled until a format run ends in Complete or Error.
            OkCommand = new ParameterlessCommand(OnOkCommand)
            {
                IsExecuteDisabled = true
            };

            // Created before UpdateConfirmCommand runs below, because that method reads
            // DeviceConfigurations.Count.
            DeviceConfigurations = new ObservableCollection<DeviceConfigurationViewModel>();
            BrowseFolderCommand = new ParameterlessCommand(OnBrowseFolderCommand);
            AddDeviceConfigurationCommand = new ParameterlessCommand(OnAddDeviceConfigurationCommand);
            // Enabled only while an entry is selected; the SelectedDeviceConfiguration setter
            // toggles it.
            RemoveDeviceConfigurationCommand = new ParameterlessCommand(OnRemoveDeviceConfigurationCommand)
            {
                IsExecuteDisabled = true
            };
            // Import is always available, because it needs neither a device nor existing entries.
            ImportDeviceConfigurationCommand = new ParameterlessCommand(OnImportDeviceConfigurationCommand)
            {
                IsExecuteDisabled = false
            };
            // Export is enabled only once the list has at least one entry.
            ExportDeviceConfigurationCommand = new ParameterlessCommand(OnExportDeviceConfigurationCommand)
            {
                IsExecuteDisabled = true
            };
            // Load starts disabled to match HasExistingDeviceConfigurations being false. Its
            // setter only acts on a change, so these two states must agree here.
            LoadDeviceConfigurationCommand = new ParameterlessCommand(OnLoadDeviceConfigurationCommand)
            {
                IsExecuteDisabled = true
            };

            // Called last so that DeviceConfigurations, ErrorMessages and Folder are all in a
            // readable state; with no device selected, Confirm starts disabled.
            UpdateConfirmCommand();
        }

        /// <summary>
        /// Unhooks from the long-lived storage manager so it does not keep this dialog alive, and
        /// cancels any pending token source.
        /// </summary>
        protected override void Dispose(bool dispose)
        {
            if (dispose)
            {
                // Setting the property to null, not the field, also unhooks DeviceInfoChanged from
                // the old device.
                SelectedDevice = null;

                // The manager is only null if construction failed before it was assigned.
                if (RemovableStorageManager != null)
                {
                    RemovableStorageManager.Devices.CollectionChanged -= RemovableStorageManager_Devices_CollectionChanged;
                    RemovableStorageManager.LastErrorChanged -= RemovableStorageManager_LastErrorChanged;
                }

                if (m_cancellationTokenSource != null)
                {
                    // Cancels before disposing, so any code still holding the token sees
                    // cancellation rather than a disposed source.
                    m_cancellationTokenSource.Cancel();
                    m_cancellationTokenSource.Dispose();
                    m_cancellationTokenSource = null;
                }

                if (m_deviceConfigurationCollection != null)
                {
                    m_deviceConfigurationCollection.ErrorsChanged -= m_deviceConfigurationCollection_ErrorsChanged;
                    // Unsubscribes before disposing, so disposing cannot call back into this view
                    // model.
                    m_deviceConfigurationCollection.Dispose();
                    m_deviceConfigurationCollection = null;
                }

                // Read by the deferred callback queued in the SelectedDevice setter, which may run
                // after the dialog has closed.
                m_isDisposed = true;
            }
        }

        #endregion // Construction

        #region Data Properties

        /// <summary>
        /// Set once in the constructor; LastError and HasDevices read straight through it on every
        /// access.
        /// </summary>
        public RemovableStorageManager RemovableStorageManager { get; private set; }

        public string LastError
        {
            // Not stored here; the change notification comes from
            // RemovableStorageManager_LastErrorChanged.
            get { return RemovableStorageManager.LastError; }
        }

        public bool HasDevices
        {
            // Evaluated on every read, and re-announced whenever the device collection raises
            // CollectionChanged.
            get { return RemovableStorageManager.Devices.Any(); }
        }

        #endregion // Data Properties

        #region Device Selection Properties

        public RemovableStorageDevice SelectedDevice
        {
            get { return m_selectedDevice; }

            set
            {
                // Re-assigning the same device does nothing: no refresh, no prompts and no
                // notifications.
                if (m_selectedDevice != value)
                {
                    if (m_selectedDevice != null)
                    {
                        // The old device is unhooked first, so its later changes no longer trigger
                        // prompts here.
                        m_selectedDevice.DeviceInfoChanged -= m_selectedDevice_DeviceInfoChanged;
                    }

                    m_selectedDevice = value;

                    if (m_selectedDevice != null)
                    {
                        // Refreshes before subscribing, so this refresh does not raise
                        // DeviceInfoChanged back into this view model.
                        RemovableStorageManager.RefreshDevice(m_selectedDevice);
                        m_selectedDevice.DeviceInfoChanged += m_selectedDevice_DeviceInfoChanged;

                        // Deferred to the dispatcher so the selection change finishes and the UI
                        // updates before any message boxes appear; the disposed check covers the
                        // dialog closing in the meantime.
                        Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                        {
                            if (!m_isDisposed)
                            {
                                ReportAnyErrorsForSelectedDevice();
                            }
                        }));
                    }

                    // Runs again at the end of OnSelectedDeviceChanged after the folder is
                    // resolved. This first call reflects only the device change.
                    UpdateConfirmCommand();

                    // May re-enter this setter through the Folder setter when the resolved folder
                    // lies on a different known device.
                    OnSelectedDeviceChanged();
                }
            }
        }

        private static readonly PropertyChangedEventArgs s_selectedDeviceChanged = new PropertyChangedEventArgs("SelectedDevice");

        public event EventHandler SelectedDeviceChanged;

        /// <summary>
        /// Raises the selection notifications, then rebuilds the device-dependent state: chunk
        /// size, total size, folder, config file path and Load availability.
        /// </summary>
        private void OnSelectedDeviceChanged()
        {
            OnPropertyChanged(s_selectedDeviceChanged);
            if (SelectedDeviceChanged != null)
                SelectedDeviceChanged(this, EventArgs.Empty);

            // Resets the corrupt flag for the new device; it is set again only by a failed load.
            m_deviceConfigurationCorrupt = false;

            if (SelectedDevice != null)
            {
                // The chunk size follows the device block size so partition sizes line up with the
                // card's blocks.
                m_deviceConfigurationCollection.ChunkSize = SelectedDevice.DeviceInfo.BlockSize;
                // TotalSize is in bytes; for example 16106127360 / 1073741824 gives 15.0 GiB.
                TotalSizeInGiB = SelectedDevice.DeviceInfo.TotalSize / (double)GiB;

                // Root name of the device, used below as a case-insensitive prefix test against
                // the current folder.
                var driveName = SelectedDevice.DeviceInfo.Name;

                // Clears any stale folder error from the previous device before the folder is
                // re-validated.
                RemoveError(s_folderProperty);

                // Keeps a folder the user already chose on this drive and falls back to the
                // device's default folder otherwise, including when switching to another drive.
                if (string.IsNullOrEmpty(Folder) || !Folder.StartsWith(driveName, StringComparison.OrdinalIgnoreCase))
                {
                    // Goes through the Folder setter, which re-validates the path against the
                    // known devices and, for a folder on this device, also resolves m_rluFilePath.
                    Folder = SelectedDevice.Folder;
                }

                // Recomputed here as well, because the Folder setter does nothing when the folder
                // is unchanged.
                m_rluFilePath = Path.Combine(Folder, DeviceConfigurationCollection.FileName);

                // Decides whether "Load" is offered, based on whether a configuration file exists
                // in the chosen folder.
                HasExistingDeviceConfigurations = File.Exists(m_rluFilePath);
            }
            else
            {
                // With no device, the collection goes back to the default chunk size and the total
                // size to zero, and Load is withdrawn.
                m_deviceConfigurationCollection.ChunkSize = DeviceConfigurationCollection.DefaultChunkSize;
                TotalSizeInGiB = 0.0;
                HasExistingDeviceConfigurations = false;
            }

            // These properties are computed from the selected device and the corrupt flag, so each
            // needs an explicit notification.
            OnPropertyChanged(s_deviceDescriptionChanged);
            OnPropertyChanged(s_deviceConfigurationCorruptVisibilityChanged);
            OnPropertyChanged(s_emptyDeviceMessageVisibilityChanged);
            OnPropertyChanged(s_lastErrorChanged);

            UpdateConfirmCommand();
        }

        #endregion // Device Selection Properties

        #region Formatting Properties

        /// <summary>
        /// Stored in the collection, not in a field here, so replacing the collection loses it.
        /// LoadDeviceConfigurations reapplies it for that reason.
        /// </summary>
        public double TotalSizeInGiB
        {
            get { return m_deviceConfigurationCollection.TotalSizeInGiB; }

            private set
            {
                // Exact double comparison: the same device size always produces the same quotient,
                // so a repeat assignment is skipped.
                if (m_deviceConfigurationCollection.TotalSizeInGiB != value)
                {
                    m_deviceConfigurationCollection.TotalSizeInGiB = value;
                    OnPropertyChanged(s_totalSizeInGiBChanged);
                }
            }
        }

        /// <summary>
        /// Computed on each read; it is re-announced from OnSelectedDeviceChanged and whenever all
        /// properties are refreshed.
        /// </summary>
        public string DeviceDescription
        {
            get
            {
                if (SelectedDevice == null)
                {
                    return string.Empty;
                }

                // Placeholder 0 receives the size in GiB and placeholder 1 the device's friendly
                // name.
                return string.Format(
                    CultureInfo.CurrentCulture,
                    OffloadResources.Format_DeviceDescription,
                    TotalSizeInGiB,
                    SelectedDevice.DeviceInfo.FriendlyName);
            }
        }

        /// <summary>
        /// Closing is blocked only while the tool is running; Idle, Complete and Error all allow
        /// it.
        /// </summary>
        public bool CanClose
        {
            get { return CurrentFormatState != FormatState.Formatting; }
        }

        /// <summary>
        /// True in Complete and Error as well as Formatting, so once a run has finished this stays
        /// true until the state returns to Idle.
        /// </summary>
        public bool IsFormatting
        {
            get { return CurrentFormatState != FormatState.Idle; }
        }

        /// <summary>
        /// Every change re-announces all four state-derived properties, because each of them reads
        /// this value.
        /// </summary>
        private FormatState CurrentFormatState
        {
            get { return m_formatState; }

            set
            {
                if (value != m_formatState)
                {
                    m_formatState = value;
                    OnPropertyChanged(s_isFormattingChanged);
                    OnPropertyChanged(s_progressVisibilityChanged);
                    OnPropertyChanged(s_errorVisibilityChanged);
                    OnPropertyChanged(s_completedVisibilityChanged);
                }
            }
        }

        /// <summary>
        /// Only written from OnConfirmCommand, on the UI thread before and after the awaited wait.
        /// </summary>
        public string FormattingSummary
        {
            get { return m_formattingSummary; }

            private set
            {
                if (value != m_formattingSummary)
                {
                    m_formattingSummary = value;
                    OnPropertyChanged(s_formattingSummaryChanged);
                }
            }
        }

        private static readonly PropertyChangedEventArgs s_isFormattingChanged = new PropertyChangedEventArgs("IsFormatting");
        private static readonly PropertyChangedEventArgs s_formattingSummaryChanged = new PropertyChangedEventArgs("FormattingSummary");
        private static readonly PropertyChangedEventArgs s_progressVisibilityChanged = new PropertyChangedEventArgs("ProgressVisibility");
        private static readonly PropertyChangedEventArgs s_errorVisibilityChanged = new PropertyChangedEventArgs("ErrorVisibility");
        private static readonly PropertyChangedEventArgs s_completedVisibilityChanged = new PropertyChangedEventArgs("CompletedVisibility");

        #endregion // Formatting Properties

        #region Device Configurations Properties

        /// <summary>
        /// Holds one view model per entry in m_deviceConfigurationCollection, each wrapping the
        /// model object. Add, Remove and Load keep the two in step.
        /// </summary>
        public ObservableCollection<DeviceConfigurationViewModel> DeviceConfigurations { get; private set; }

        public DeviceConfigurationViewModel SelectedDeviceConfiguration
        {
            get { return m_selectedDeviceConfiguration; }

            set
            {
                if (m_selectedDeviceConfiguration != value)
                {
                    m_selectedDeviceConfiguration = value;

                    OnPropertyChanged(s_selectedDeviceConfigurationChanged);

                    // Clearing the selection disables Remove, so
                    // OnRemoveDeviceConfigurationCommand normally runs with a selection.
                    RemoveDeviceConfigurationCommand.IsExecuteDisabled = (value == null);
                }
            }
        }

        #endregion // Device Configurations Properties

        #region Formatting Properties

        /// <summary>
        /// Setting a folder validates it against the known removable devices. A folder on another
        /// known device switches the selection to that device; a folder on the current device
        /// refreshes the config file path.
        /// </summary>
        public string Folder
        {
            get
            {
                return m_folder;
            }
            set
            {
                if (value != m_folder)
                {
                    // Any previous folder error is dropped first, so a valid folder clears it and
                    // an invalid one is flagged again below.
                    RemoveError(s_folderProperty);

                    m_folder = value;
                    OnPropertyChanged(s_folderChanged);

                    // DriveInfo takes the root of the path, so "E:\logs" matches the device named
                    // "E:\"; it throws on a path with no drive root.
                    var newFolderDrive = new DriveInfo(Folder);

                    // SingleOrDefault assumes device names are unique and throws if two devices
                    // share a root.
                    var currentDrive = (from d in RemovableStorageManager.Devices
                                        where d.DeviceInfo.Name == newFolderDrive.Name
                                        select d).SingleOrDefault();

                    // A folder outside every known removable device is kept but flagged, which
                    // blocks Confirm through HasErrors.
                    if (currentDrive == null)
                    {
                        // The invalid folder is still stored, so the user sees what they chose;
                        // HasErrors then keeps Confirm disabled.
                        AddError(s_folderProperty, OffloadResources.Error_NotRelativeToRemoteDrive);
                    }
                    else if (currentDrive != SelectedDevice)
                    {
                        // Picking a folder on another card switches the selected device to that
                        // card.
                        SelectedDevice = currentDrive;
                    }
                    else
                    {
                        // Same path rule as OnSelectedDeviceChanged: the configuration file is
                        // looked for directly inside the chosen folder.
                        m_rluFilePath = Path.Combine(Folder, DeviceConfigurationCollection.FileName);
                        HasExistingDeviceConfigurations = File.Exists(m_rluFilePath);
                    }

                    // Runs on every branch, including after a device switch, so Confirm reflects
                    // the new folder and any error.
                    UpdateConfirmCommand();
                }
            }
        }

        /// <summary>
        /// Shown only while the tool runs.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get { return CurrentFormatState == FormatState.Formatting ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Shown after a run that failed to start or returned a non-success code.
        /// </summary>
        public Visibility ErrorVisibility
        {
            get { return CurrentFormatState == FormatState.Error ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Shown only after the tool reports success.
        /// </summary>
        public Visibility CompletedVisibility
        {
            get { return CurrentFormatState == FormatState.Complete ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility EmptyDeviceMessageVisibility
        {
            // The empty-list hint and the corrupt-file hint are mutually exclusive, so only one of
            // them shows.
            get { return m_deviceConfigurationCorrupt || DeviceConfigurations.Any() ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility ErrorMessagesVisibility
        {
            // A null or empty list hides the error panel.
            get { return ErrorMessages != null && ErrorMessages.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Adding an entry hides this hint even though the corrupt flag stays set until the next
        /// device change or load.
        /// </summary>
        public Visibility DeviceConfigurationCorruptVisibility
        {
            get { return m_deviceConfigurationCorrupt && !DeviceConfigurations.Any() ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Returns whatever collection is current, so after LoadDeviceConfigurations replaces the
        /// collection this refers to the new one's list.
        /// </summary>
        public Collection<string> ErrorMessages
        {
            get { return m_deviceConfigurationCollection.Errors; }
        }

        /// <summary>
        /// Only set true where a device is selected; the deselect branch of OnSelectedDeviceChanged
        /// sets it false. That keeps Load from running without a device.
        /// </summary>
        public bool HasExistingDeviceConfigurations
        {
            get { return m_hasExistingDeviceConfigurations; }

            private set
            {
                if (m_hasExistingDeviceConfigurations != value)
                {
                    m_hasExistingDeviceConfigurations = value;
                    // Load is offered only when a configuration file is known to exist for the
                    // device.
                    LoadDeviceConfigurationCommand.IsExecuteDisabled = !m_hasExistingDeviceConfigurations;
                }
            }
        }

        /// <summary>
        /// A run moves Idle to Formatting, then to Complete or Error, or back to Idle when the user
        /// aborts or elevation is refused on a dirty volume.
        /// </summary>
        private enum FormatState
        {
            Idle,
            Formatting,
            Complete,
            Error
        }

        #endregion // Formatting Properties

        #region INotifyDataErrorInfo

        /// <summary>
        /// Covers folder errors only. Entry errors are checked separately through ErrorMessages in
        /// UpdateConfirmCommand.
        /// </summary>
        public bool HasErrors
        {
            get { return m_errors.Any(); }
        }

        /// <summary>
        /// An unknown name returns an empty sequence, but a null name makes the dictionary lookup
        /// throw.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            IList<string> errs;
            if (!m_errors.TryGetValue(propertyName, out errs))
            {
                return Enumerable.Empty<string>();
            }
            return errs;
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// The event is read into the condition and the call separately, so a handler removed in
        /// between could make the call see null.
        /// </summary>
        private void RaiseErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Appends to any existing list for the property, so the same message can appear twice. The
        /// Folder setter removes before it adds, which keeps one message in practice.
        /// </summary>
        private void AddError(string propertyName, string error)
        {
            IList<string> errs;
            if (m_errors.TryGetValue(propertyName, out errs))
            {
                errs.Add(error);
            }
            else
            {
                errs = new List<string>() { error };
                m_errors.Add(propertyName, errs);
            }

            RaiseErrorsChanged(propertyName);
            // Refreshes every binding, since errors change Confirm availability and several
            // visibility properties.
            base.OnAllPropertiesChanged();
        }

        /// <summary>
        /// Removes every message for the property at once; when there are none, nothing is raised.
        /// </summary>
        private void RemoveError(string propertyName)
        {
            if (m_errors.ContainsKey(propertyName))
            {
                m_errors.Remove(propertyName);
                RaiseErrorsChanged(propertyName);
                base.OnAllPropertiesChanged();
            }
        }

        #endregion // INotifyDataErrorInfo

        #region Private Functions

        #region Event Observers

        /// <summary>
        /// Relays the manager's change so the bound LastError text refreshes.
        /// </summary>
        private void RemovableStorageManager_LastErrorChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_lastErrorChanged);
        }

        /// <summary>
        /// Any add, remove or reset of devices re-evaluates HasDevices.
        /// </summary>
        private void RemovableStorageManager_Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(s_hasDevicesChanged);
        }

        /// <summary>
        /// The collection's own errors block Confirm, so availability is recomputed before the
        /// error list and its visibility are refreshed.
        /// </summary>
        private void m_deviceConfigurationCollection_ErrorsChanged(object sender, EventArgs e)
        {
            UpdateConfirmCommand();

            OnPropertyChanged(s_errorMessagesChanged);
            OnPropertyChanged(s_errorMessagesVisibilityChanged);
        }

        #endregion // Event Observers

        #region Loading

        /// <summary>
        /// Rebuilds both the model collection and the view-model list from a file. The Import
        /// command and the Load command both call it.
        /// </summary>
        private void LoadDeviceConfigurations(string deviceConfigurationFilePath)
        {
            // The collection is replaced rather than cleared so the chunk size of the current
            // device applies to the loaded layout.
            DeviceConfigurations.Clear();

            // Unsubscribed before disposal, so the old collection cannot report errors into this
            // view model.
            if (m_deviceConfigurationCollection != null)
            {
                m_deviceConfigurationCollection.ErrorsChanged -= m_deviceConfigurationCollection_ErrorsChanged;
                m_deviceConfigurationCollection.Dispose();
                m_deviceConfigurationCollection = null;
                // The flag is reset here so that a successful load clears an earlier corrupt mark.
                m_deviceConfigurationCorrupt = false;
            }

            // Uses the device's block size when a device is selected, matching what
            // OnSelectedDeviceChanged sets. Without a device the default chunk size is used.
            var chunkSize = SelectedDevice != null ? SelectedDevice.DeviceInfo.BlockSize : DeviceConfigurationCollection.DefaultChunkSize;

            m_deviceConfigurationCollection = new DeviceConfigurationCollection(chunkSize);

            // These exceptions come from unreadable or malformed files; they mark the layout as
            // corrupt instead of failing, leaving an empty list behind.
            try
            {
                // Only the four exception types caught below mark the file as corrupt. Any other
                // exception, such as an I/O failure, propagates to the command that called this.
                m_deviceConfigurationCollection.Import(deviceConfigurationFilePath);
                // Rechecks m_rluFilePath, the device's own file, rather than the imported path. An
                // import from elsewhere therefore still reports whether the device holds a stored
                // configuration.
                HasExistingDeviceConfigurations = SelectedDevice != null && File.Exists(m_rluFilePath);
            }
            catch (XmlException)
            {
                m_deviceConfigurationCorrupt = true;
            }
            catch (FormatException)
            {
                m_deviceConfigurationCorrupt = true;
            }
            catch (NullReferenceException)
            {
                m_deviceConfigurationCorrupt = true;
            }
            catch (NotSupportedException)
            {
                m_deviceConfigurationCorrupt = true;
            }

            // Subscribed only after the import so errors raised while reading do not run handlers
            // against a half-loaded list.
            m_deviceConfigurationCollection.ErrorsChanged += m_deviceConfigurationCollection_ErrorsChanged;

            // After a failed import, whatever the collection holds is mirrored as it is.
            foreach (var configuration in m_deviceConfigurationCollection.DeviceConfigurations)
            {
                DeviceConfigurations.Add(new DeviceConfigurationViewModel(this, configuration));
            }

            // Selects the first entry, or null for an empty list, which also sets whether Remove
            // is enabled.
            SelectedDeviceConfiguration = DeviceConfigurations.FirstOrDefault();

            if (SelectedDevice != null)
            {
                // Reapplies the device size to the new collection, which starts without one.
                TotalSizeInGiB = SelectedDevice.DeviceInfo.TotalSize / (double)GiB;
            }

            // Recomputed because the new collection may have a different entry count and a
            // different error list.
            UpdateConfirmCommand();
            // Export follows whether any entries were loaded.
            ExportDeviceConfigurationCommand.IsExecuteDisabled = !DeviceConfigurations.Any();

            // The list, the corrupt flag and the collection instance have all changed, so every
            // property derived from them is re-announced.
            OnPropertyChanged(s_emptyDeviceMessageVisibilityChanged);
            OnPropertyChanged(s_deviceConfigurationCorruptVisibilityChanged);
            OnPropertyChanged(s_errorMessagesChanged);
            OnPropertyChanged(s_errorMessagesVisibilityChanged);
        }

        #endregion // Loading

        #region Errors

        /// <summary>
        /// Subscribed only while a device is selected, through the SelectedDevice setter.
        /// </summary>
        private void m_selectedDevice_DeviceInfoChanged(object sender, EventArgs e)
        {
            // Ignores device changes during formatting, since the tool itself changes the card.
            if (CurrentFormatState != FormatState.Formatting)
            {
                ReportAnyErrorsForSelectedDevice();
            }
        }

        /// <summary>
        /// Rejects cards with more than one partition, warns on a dirty volume, and asks for
        /// confirmation before a non-empty card is erased; declining clears the selection.
        /// </summary>
        private void ReportAnyErrorsForSelectedDevice()
        {
            // May prompt the user and may clear SelectedDevice. A cleared selection re-enters the
            // setter and resets all device-dependent state.
            if (m_selectedDevice != null)
            {
                // For example, a card reporting 2 partitions is refused with a message naming it
                // and the count of 2, then deselected.
                if (m_selectedDevice.DeviceInfo.PartitionCount > 1)
                {
                    var errorMessage = string.Format(
                       CultureInfo.CurrentCulture,
                       OffloadResources.Caption_MultiplePartitions,
                       m_selectedDevice.DeviceInfo.FriendlyName,
                       m_selectedDevice.DeviceInfo.PartitionCount);

                    MessageBox.Show(
                       Application.Current.MainWindow,
                       errorMessage,
                       OffloadResources.Title_StorageDeviceError,
                       MessageBoxButton.OK,
                       MessageBoxImage.Error);

                    // Setting the property rather than the field unhooks the device and resets the
                    // dialog's state for no selection.
                    SelectedDevice = null;
                }
                else
                {
                    // A dirty volume only warns; the card stays selected and the emptiness check
                    // below still runs.
                    if (m_selectedDevice.DeviceInfo.IsVolumeDirty)
                    {
                        var errorMessage = string.Format(
                           CultureInfo.CurrentCulture,
                           OffloadResources.Caption_VolumeDirty,
                           m_selectedDevice.DeviceInfo.FriendlyName);

                        MessageBox.Show(
                           Application.Current.MainWindow,
                           errorMessage,
                           OffloadResources.Title_StorageDeviceError,
                           MessageBoxButton.OK,
                           MessageBoxImage.Warning);
                    }

                    // An empty card needs no confirmation, since there is nothing on it to erase.
                    if (!m_selectedDevice.IsEmpty)
                    {
                        var driveLetter = m_selectedDevice.DeviceInfo.DriveLetter;

                        var caption = string.Format(
                            CultureInfo.CurrentCulture,
                            OffloadResources.Title_EraseFiles,
                            driveLetter);

                        string errorMessage;

                        // The wording depends on whether a configuration file was found in the
                        // current folder.
                        if (HasExistingDeviceConfigurations)
                        {
                            errorMessage = string.Format(
                                CultureInfo.CurrentCulture,
                                OffloadResources.Warning_ConfigurationFilesErasedOutings,
                                driveLetter);
                        }
                        else
                        {
                            errorMessage = string.Format(
                                CultureInfo.CurrentCulture,
                                OffloadResources.Warning_ConfigurationFilesErasedNoOutings,
                                driveLetter);
                        }

                        // Answering No deselects the card; Yes keeps it selected and changes
                        // nothing else.
                        if (MessageBox.Show(
                                Application.Current.MainWindow,
                                errorMessage,
                                caption,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.No)
                        {
                            SelectedDevice = null;
                        }
                    }
                }
            }
        }

        #endregion // Errors

        #region Commands

        /// <summary>
        /// Closes the dialog once a run has finished; it is enabled only after Complete or Error.
        /// </summary>
        public ParameterlessCommand OkCommand { get; private set; }

        private void OnOkCommand()
        {
            // Only requests closing; the owner of the dialog does the actual closing.
            OnCloseRequest();
        }

        /// <summary>
        /// async void because it overrides a command handler; exceptions thrown after the await are
        /// not observed by a caller.
        /// </summary>
        protected override async void OnConfirmCommand()
        {
            // Without a selected device, the command does nothing.
            if (SelectedDevice != null)
            {
                // The layout is written to a temp file because the formatting tool runs as a
                // separate, possibly elevated process and reads it from the path passed on its
                // command line; the file is deleted after the process exits or fails to start.
                var tempFile = Path.GetTempFileName();
                // The file holds the current collection as it is at Confirm time; later edits do
                // not reach the running tool.
                m_deviceConfigurationCollection.Export(tempFile);

                // The state switches to Formatting before the tool starts, so CanClose is false
                // during the elevation prompt too.
                FormattingSummary = OffloadResources.Progress_StartingFormattingToolAsAdmin;
                CurrentFormatState = FormatState.Formatting;

                // Strips the drive root from the folder, so "E:\logs" on drive "E:\" gives "logs";
                // an empty result means the root, and the directory argument is then omitted.
                var directory = Folder.Remove(0, SelectedDevice.DeviceInfo.Name.Length);

                // The tool's full path is built from the directory of the running assembly.
                var formatterTool = Path.Combine(
                    Path.GetDirectoryName(
                        Assembly.GetExecutingAssembly().Location),
                        s_formatterTool);

                // Arguments are the drive letter, the quoted temp file path and, optionally, the
                // quoted directory relative to the drive root.
                var arguments = SelectedDevice.DeviceInfo.DriveLetter + " \"" + tempFile + "\"";

                // With the folder at the drive root, only two arguments are passed.
                if (!string.IsNullOrEmpty(directory))
                {
                    arguments = arguments + " \"" + directory + "\"";
                }

                // The "runas" verb asks Windows for elevation and needs UseShellExecute; if the
                // user declines the prompt, Process.Start throws Win32Exception and the
                // non-elevated fallback below is offered.
                var startInfo = new ProcessStartInfo(formatterTool, arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };

                // Stays null if both start attempts fail or the user declines the non-elevated
                // run.
                Process process = null;

                try
                {
                    // With UseShellExecute, Start can also return null without throwing, which is
                    // handled by the same null check below.
                    process = Process.Start(startInfo);
                }
                catch (Win32Exception)
                {
                    // Do nothing as this is the behaviour we want
                }

                // A null process here means elevation was refused or failed, so the tool is either
                // retried without elevation or the run is abandoned.
                if (process == null)
                {
                    // Reports the fallback attempt before asking the user about it.
                    FormattingSummary = OffloadResources.Progress_StartingFormattingTool;

                    // A non-elevated run is only offered for a clean volume; a dirty volume only
                    // shows an error and returns to Idle.
                    if (!(SelectedDevice.DeviceInfo.IsVolumeDirty))
                    {
                        // The user must agree to run without elevation.
                        if (MessageBox.Show(
                            Application.Current.MainWindow,
                            OffloadResources.Caption_NonElevatedConfiguration,
                            ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            // Clearing the verb makes the retry run with the current user's
                            // rights.
                            startInfo.Verb = null;

                            try
                            {
                                process = Process.Start(startInfo);
                            }
                            catch (Win32Exception)
                            {
                                // A failed second start ends in Error, so OK becomes enabled and
                                // the dialog can be closed.
                                FormattingSummary = OffloadResources.Progress_FailedToStartFormattingTool;
                                CurrentFormatState = FormatState.Error;
                            }
                        }
                        else
                        {
                            // Declining returns to Idle; OK stays disabled and Confirm can be
                            // tried again.
                            FormattingSummary = OffloadResources.Progress_UserAborted;
                            CurrentFormatState = FormatState.Idle;
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            Application.Current.MainWindow,
                            OffloadResources.Caption_NonElevatedConfiguration_VolumeDirty,
                            ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        // A dirty volume without elevation ends the attempt, and the state returns
                        // to Idle.
                        FormattingSummary = OffloadResources.Progress_UserAborted;
                        CurrentFormatState = FormatState.Idle;
                    }
                }

                // Reached with a process from either the elevated or the non-elevated start.
                if (process != null)
                {
                    // Shown for as long as the tool runs.
                    FormattingSummary = OffloadResources.Progress_Formatting;

                    // Waits on a worker thread so the dialog stays responsive; execution resumes
                    // on the UI thread to update bindings.
                    await Task.Run(new Action(() => { process.WaitForExit(); }));

                    // The tool's exit code is read as a RluConfigurationOperationResult, so any
                    // code outside that enum still falls through to the unknown-error text below.
                    var result = (RluConfigurationOperationResult)process.ExitCode;

                    // Turns the result into display text through the same converter the UI uses
                    // for this enum.
                    var text = new EnumLabelConverter() { EnumType = typeof(RluConfigurationOperationResult) }
                        .Convert(result, typeof(string), null, CultureInfo.CurrentCulture);

                    // EnumLabelConverter returns DependencyProperty.UnsetValue when it has no
                    // label for the value.
                    FormattingSummary = text != DependencyProperty.UnsetValue ?
                        (string)text : OffloadResources.Progress_UnknownError;

                    // Only a successful run refreshes the device; a failed run leaves the cached
                    // device info as it was.
                    if (result == RluConfigurationOperationResult.Success)
                    {
                        // After a successful format the device info is refreshed so the dialog
                        // shows the card's new state.
                        RemovableStorageManager.RefreshDevice(SelectedDevice);
                    }

                    // Any non-success code, including one with no label, ends in Error.
                    CurrentFormatState
                        = result == RluConfigurationOperationResult.Success ? FormatState.Complete : FormatState.Error;
                }

                // Reached on every path once a device is selected, whether the tool ran, failed to
                // start or was declined.
                tempFile.TryDelete();

                // OK is enabled once a run has finished, with Complete or Error; an aborted run
                // returns to Idle and leaves OK disabled.
                if (CurrentFormatState != FormatState.Idle)
                {
                    // Enables OK so the user can close the dialog after a finished run.
                    OkCommand.IsExecuteDisabled = false;
                }
            }
        }

        /// <summary>
        /// Called after every change to the device, the folder, the entries or the errors. For
        /// example, a selected device, two entries, no errors and the folder "E:\logs" enable
        /// Confirm, while removing the last entry disables it again.
        /// </summary>
        private void UpdateConfirmCommand()
        {
            // Confirm needs a device, at least one partition, no layout or folder errors, and a
            // chosen folder.
            ConfirmCommand.IsExecuteDisabled
                = SelectedDevice == null
                || DeviceConfigurations.Count == 0
                || ErrorMessages.Count != 0
                || HasErrors
                || string.IsNullOrEmpty(Folder);
        }

        /// <summary>
        /// Lets the user pick a folder, which is then validated through the Folder setter.
        /// </summary>
        public ParameterlessCommand BrowseFolderCommand { get; private set; }

        private void OnBrowseFolderCommand()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Rooting the browser at the computer level lets the user reach any drive,
                // including another removable card.
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                dialog.Description = OffloadResources.Description_BrowseFolder;

                if (SelectedDevice != null)
                {
                    // Starts browsing at the selected card's root.
                    dialog.SelectedPath = SelectedDevice.DeviceInfo.Name;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // May add a folder error or switch the selected device, depending on which
                    // drive holds the chosen path.
                    Folder = dialog.SelectedPath;
                }
            }
        }

        public ParameterlessCommand AddDeviceConfigurationCommand { get; private set; }

        /// <summary>
        /// Appends a new entry to the model, wraps it in a view model and selects it, so the user
        /// can edit it at once.
        /// </summary>
        private void OnAddDeviceConfigurationCommand()
        {
            // The collection creates the entry, so it uses the collection's current chunk size.
            var deviceConfiguration = m_deviceConfigurationCollection.Add();
            var viewModel = new DeviceConfigurationViewModel(this, deviceConfiguration);

            DeviceConfigurations.Add(viewModel);
            SelectedDeviceConfiguration = viewModel;
            // A list that was just added to is never empty, so Export is enabled directly.
            ExportDeviceConfigurationCommand.IsExecuteDisabled = false;

            OnPropertyChanged(s_emptyDeviceMessageVisibilityChanged);
            OnPropertyChanged(s_deviceConfigurationCorruptVisibilityChanged);

            UpdateConfirmCommand();
        }

        public ParameterlessCommand RemoveDeviceConfigurationCommand { get; private set; }

        /// <summary>
        /// Removes the selected entry from both lists and moves the selection to the first
        /// remaining entry, if any.
        /// </summary>
        private void OnRemoveDeviceConfigurationCommand()
        {
            if (SelectedDeviceConfiguration != null)
            {
                // Removed from the model collection as well as the view list so both stay in step.
                m_deviceConfigurationCollection.Remove(SelectedDeviceConfiguration.Configuration);
                DeviceConfigurations.Remove(SelectedDeviceConfiguration);
                SelectedDeviceConfiguration = DeviceConfigurations.FirstOrDefault();
                ExportDeviceConfigurationCommand.IsExecuteDisabled = !DeviceConfigurations.Any();

                OnPropertyChanged(s_emptyDeviceMessageVisibilityChanged);
                OnPropertyChanged(s_deviceConfigurationCorruptVisibilityChanged);
            }

            // Runs even without a selection, which keeps Confirm consistent.
            UpdateConfirmCommand();
        }

        public ParameterlessCommand ImportDeviceConfigurationCommand { get; private set; }

        /// <summary>
        /// Replaces the current entries with those from a file the user picks, with no
        /// confirmation, unlike Load.
        /// </summary>
        private void OnImportDeviceConfigurationCommand()
        {
            var dialog = new OpenFileDialog()
            {
                Title = OffloadResources.Title_ImportConfiguration,
                Filter = string.Format(
                    CultureInfo.DefaultThreadCurrentUICulture,
                    OffloadResources.ConfigurationImportExportFilter,
                    DeviceConfigurationCollection.FileExtensionWithPeriod),
                FilterIndex = 0,
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true
            };

            // A null or false result means the user cancelled, and nothing is loaded.
            var result = dialog.ShowDialog();

            // The existence check guards against the file being removed between picking it and
            // loading it.
            if (result == true && File.Exists(dialog.FileName))
            {
                // Parse failures are absorbed inside the load and shown as a corrupt configuration
                // rather than raised.
                LoadDeviceConfigurations(dialog.FileName);
            }
        }

        public ParameterlessCommand ExportDeviceConfigurationCommand { get; private set; }

        /// <summary>
        /// Writes the current entries to a file the user chooses, showing a message for the common
        /// file-system failures.
        /// </summary>
        private void OnExportDeviceConfigurationCommand()
        {
            var dialog = new SaveFileDialog()
            {
                Title = OffloadResources.Title_ExportConfiguration,
                FileName = OffloadResources.ConfigurationExportDefaultFileName,
                Filter = string.Format(
                    CultureInfo.DefaultThreadCurrentUICulture,
                    OffloadResources.ConfigurationImportExportFilter,
                    DeviceConfigurationCollection.FileExtensionWithPeriod),
                FilterIndex = 0,
                DefaultExt = DeviceConfigurationCollection.FileExtensionWithPeriod,
                AddExtension = true,
                CheckPathExists = true,
                OverwritePrompt = true,
                ValidateNames = true,
            };

            var result = dialog.ShowDialog();

            if (result == true)
            {
                try
                {
                    // The catch order matters: DirectoryNotFoundException and PathTooLongException
                    // derive from IOException, so they must come before the general IOException
                    // handler.
                    m_deviceConfigurationCollection.Export(dialog.FileName);
                }
                catch (DirectoryNotFoundException)
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        OffloadResources.Error_DirectoryNotFound,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (PathTooLongException)
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        OffloadResources.Error_PathTooLong,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        OffloadResources.Error_AccessDeniedOnCreate,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (IOException ex)
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        OffloadResources.Error_GenericIO,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // Only the general I/O case is logged; the specific cases above only show a
                    // message.
                    Log.Add(s_source, ex);
                }
            }
        }

        public ParameterlessCommand LoadDeviceConfigurationCommand { get; private set; }

        /// <summary>
        /// Reloads the entries from the configuration file in the current folder. This relies on a
        /// selected device, which holds whenever the command is enabled.
        /// </summary>
        private void OnLoadDeviceConfigurationCommand()
        {
            // Loading goes ahead unless a settings error or a declined confirmation below turns it
            // off.
            var shouldLoad = true;

            // A settings error on the device blocks loading; otherwise existing entries are
            // replaced only after the user confirms.
            if (!string.IsNullOrEmpty(SelectedDevice.LastSettingsError))
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    SelectedDevice.LastSettingsError,
                    OffloadResources.Title_StorageDeviceError,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                shouldLoad = false;
            }
            else if (DeviceConfigurations.Any())
            {
                // Used in both the caption and the message of the replace confirmation.
                var driveLetter = SelectedDevice.DeviceInfo.DriveLetter;

                var caption = string.Format(
                    CultureInfo.CurrentCulture,
                    OffloadResources.Title_ReadDeviceConfigurations,
                    driveLetter);

                var message = string.Format(
                    CultureInfo.CurrentCulture,
                    OffloadResources.Warning_ConfigurationsReplaced,
                    driveLetter);

                // Only an explicit Yes replaces the existing entries.
                shouldLoad = MessageBox.Show(
                                Application.Current.MainWindow,
                                message,
                                caption,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }

            if (shouldLoad)
            {
                // Reads the path resolved by the last device or folder change, not a user-picked
                // file.
                LoadDeviceConfigurations(m_rluFilePath);
            }
        }

        #endregion // Commands

        #endregion // Private Functions
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.RemovableStorage.Manager
{
    /// <summary>
    /// Represents a removable storage device (RSD), as recognised by the host operating system.
    /// </summary>
    /// <seealso cref="DeviceInfo" />
    /// <remarks>
    /// A RSD in this context is either a USB memory stick or a memory card externally connected to
    /// a host operating system. Only RSDs with removable flags set will be automatically detected by the
    /// Hyperion card event monitor and prompt a configuration window to appear. To manually configure a
    /// RSD that is not detected, start the Hyperion card event monitor.
    /// </remarks>
    public sealed class RemovableStorageDevice
        : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Names of directories that will be skipped and/or deleted.
        /// </summary>
        private static readonly IReadOnlyList<string> s_systemDirectories = new[] { "System Volume Information" };

        /// <summary>
        /// Names of files that will be skipped and not deleted.
        /// </summary>
        private static readonly IReadOnlyList<string> s_systemfiles = new[]
        {
            "desktop.ini"
        };

        private static readonly PropertyChangedEventArgs s_deviceInfoChanged =
            new PropertyChangedEventArgs("DeviceInfo");

        private static readonly PropertyChangedEventArgs s_isEmptyChanged =
            new PropertyChangedEventArgs("IsEmpty");

        private static readonly PropertyChangedEventArgs s_lastErrorChanged =
            new PropertyChangedEventArgs("LastError");

        private static readonly PropertyChangedEventArgs s_lastSettingsErrorChanged =
            new PropertyChangedEventArgs("LastSettingsError");

        private static readonly PropertyChangedEventArgs s_isConfigurableChanged =
            new PropertyChangedEventArgs("IsConfigurable");

        private string m_lastError;
        private string m_lastSettingsError;
        /// <summary>
        /// Initialised at declaration because the constructor's RefreshFiles uses the collection
        /// before anything else could create it.
        /// </summary>
        private ObservableCollection<RluFile> m_files = new ObservableCollection<RluFile>();
        private bool m_isConfigurable;
        private DeviceInfo m_deviceInfo;

        /// <summary>
        /// The name of the XML file used to store settings.
        /// </summary>
        private const string s_settingsXmlFileName = "rlu.xml";

        /// <summary>
        /// The filter used to find potential RLU files.
        /// </summary>
        private const string s_rluFileNameFilter = "*.rlu";

        private const string s_formatCommand = "format.com";
        private const string s_logSource = "RemovableStorageDevice";

        /// <summary>
        /// Initialises a new instance of the <see cref="RemovableStorageDevice"/> class.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        public RemovableStorageDevice(DeviceInfo deviceInfo)
        {
            // DeviceInfo must be set before RefreshFiles, which reads DeviceInfo.Name outside any
            // try block. A null argument therefore throws NullReferenceException here.
            DeviceInfo = deviceInfo;
            RefreshFiles();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <remarks>From https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.120).aspx</remarks>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c>, this instance is disposing - release all managed resources.</param>
        private void Dispose(bool disposing)
        {
            // Free any other managed objects here.
            if (disposing && m_files != null)
            {
                foreach (RluFile file in m_files)
                    file.Dispose();
                m_files.Clear();
                // After disposal Files returns null, and RefreshFiles, Clean and
                // UpdateIsConfigurable must not be called.
                m_files = null;
            }
        }

        /// <summary>
        /// Gets the device information.
        /// </summary>
        /// <value>
        /// The device information.
        /// </value>
        public DeviceInfo DeviceInfo
        {
            get => m_deviceInfo;

            internal set
            {
                if (value != m_deviceInfo)
                {
                    m_deviceInfo = value;
                    OnPropertyChanged(s_deviceInfoChanged);
                    // PropertyChanged is raised before DeviceInfoChanged, and neither is raised
                    // when the same instance is assigned again.
                    DeviceInfoChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the device information has changed.
        /// </summary>
        public event EventHandler DeviceInfoChanged;

        /// <summary>
        /// Gets the folder.
        /// </summary>
        /// <value>
        /// The folder.
        /// </value>
        public string Folder { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is configurable.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is configurable; otherwise, <c>false</c>.
        /// </value>
        public bool IsConfigurable
        {
            get => m_isConfigurable;
            private set
            {
                if (m_isConfigurable != value)
                {
                    m_isConfigurable = value;
                    OnPropertyChanged(s_isConfigurableChanged);
                }
            }
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <value>
        /// The files.
        /// </value>
        public ObservableCollection<RluFile> Files => m_files;

        /// <summary>
        /// Gets the last error (if any).
        /// </summary>
        /// <value>
        /// The last error (if any). Or, <c>null</c> if there were no errors.
        /// </value>
        public string LastError
        {
            get => m_lastError;
            private set
            {
                if (m_lastError != value)
                {
                    m_lastError = value;
                    // Strings compare by value, so assigning an equal message raises no events.
                    OnLastErrorChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="LastError"/> has changed.
        /// </summary>
        public event EventHandler LastErrorChanged;

        /// <summary>
        /// Handles the <see cref="LastErrorChanged"/> event.
        /// </summary>
        /// <param name="args">The instance containing the event data.</param>
        private void OnLastErrorChanged(EventArgs args)
        {
            OnPropertyChanged(s_lastErrorChanged);
            LastErrorChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets or sets the last settings error (if any).
        /// </summary>
        /// <value>
        /// The last settings error (if any). Or, <c>null</c> if there were no errors.
        /// </value>
        public string LastSettingsError
        {
            get => m_lastSettingsError;
            private set
            {
                if (m_lastSettingsError != value)
                {
                    m_lastSettingsError = value;
                    OnLastSettingsErrorChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="LastSettingsError"/> has changed.
        /// </summary>
        public event EventHandler LastSettingsErrorChanged;

        /// <summary>
        /// Handles the <see cref="LastSettingsErrorChanged"/> event.
        /// </summary>
        /// <param name="args">The instance containing the event data.</param>
        private void OnLastSettingsErrorChanged(EventArgs args)
        {
            OnPropertyChanged(s_lastSettingsErrorChanged);
            LastSettingsErrorChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Cleans all existing content from the device.
        /// </summary>
        /// <returns>
        /// An instance of the result of attempting to configure the device.
        /// </returns>
        public RluConfigurationOperationResult Clean()
        {
            Log.Add(Severity.Debug, s_logSource, "Removing existing logging files");

            // To be able to format or clean the drive, we need to be sure that there are no open file handles
            if (m_files.Any())
            {
                // Force Windows to let go of handles on files and folders
                foreach (RluFile file in m_files)
                    file.Dispose();
                m_files.Clear();
            }

            // Elevated processes reformat the whole drive. Otherwise the contents are deleted item
            // by item.
            bool isElevated = ProcessTokens.IsCurrentProcessElevated;

            if (isElevated)
            {
                Log.Add(Severity.Debug, s_logSource, "Formatting drive using administrator privileges");

                // Example: a Name of "E:\" gives "E: /FS:exFAT /Q /Y". Only trailing separators
                // are trimmed. /Y suppresses the confirmation prompt, which nobody could answer in
                // a windowless process.
                string arguments = $"{DeviceInfo.Name.TrimEnd(Path.DirectorySeparatorChar)} /FS:exFAT /Q /Y";
                var info = new ProcessStartInfo(s_formatCommand, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                Process process = null;

                try
                {
                    // Process.Start throws Win32Exception when the executable cannot be started.
                    // It is logged and process stays null, so the warning branch below runs.
                    process = Process.Start(info);
                }
                catch (Win32Exception e)
                {
                    Log.Add(s_logSource, e);
                }

                if (process != null)
                {
                    // Waits with no timeout so the emptiness check below sees the finished format.
                    // Clean blocks for as long as format runs.
                    process.WaitForExit();
                    Log.Add(Severity.Debug, s_logSource, "Format command complete");
                }
                else
                    Log.Add(Severity.Warning, s_logSource, "Failed to execute format command");
            }
            else
            {
                // If we're not running with administrative privileges, let's go for a full
                // delete of all the existing folders and files.
                var rootFolder = DeviceInfo.Name;
                Log.Add(Severity.Debug, s_logSource, "Deleting drive contents");

                // Hidden, system and "System Volume Information" directories are skipped.
                // Exceptions from Directory.Delete are not caught here and leave Clean.
                foreach (var directoryPath in Directory.EnumerateDirectories(rootFolder, "*", SearchOption.TopDirectoryOnly)
                    .Where(directoryPath => IsNonSystemDirectory(directoryPath)))
                {
                    Log.Add(Severity.Debug, s_logSource, "Deleting: {0}", directoryPath);
                    Directory.Delete(directoryPath, true);
                }

                // No system-file filter is applied here, so hidden files and desktop.ini are also
                // deleted. EnumerateFiles returns full paths, and Path.Combine returns an absolute
                // second argument unchanged.
                foreach (var fileName in Directory.EnumerateFiles(rootFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    Log.Add(Severity.Debug, s_logSource, "Deleting: {0}", fileName);
                    File.Delete(Path.Combine(rootFolder, fileName));
                }
            }

            UpdateIsEmpty();

            // The outcome is judged by checking the drive again, not by the format exit code or
            // the delete calls. A format that failed to start still yields FailedToFormatDrive if
            // content remains.
            return IsEmpty ?
                RluConfigurationOperationResult.Success :
                isElevated ? RluConfigurationOperationResult.FailedToFormatDrive :
                             RluConfigurationOperationResult.FailedToCleanDrive;
        }

        /// <summary>
        /// Updates the is empty flag.
        /// </summary>
        private void UpdateIsEmpty()
        {
            string driveRoot = DeviceInfo.Name;
            bool hasFiles = false;
            bool foundOneDirectory = false;

            try
            {
                // The Hyperion spec does NOT permit any nested folders. This means that if we find a directory,
                // we must treat the removable storage device as not being empty.
                hasFiles = Directory.EnumerateDirectories(driveRoot, "*", SearchOption.TopDirectoryOnly)
                    .Any(directoryPath => IsNonSystemDirectory(directoryPath));

                // Check files from the root folder.
                if (!hasFiles)
                    hasFiles = Directory.EnumerateFiles(driveRoot, "*", SearchOption.TopDirectoryOnly)
                       .Any(fileName => IsNonSystemFile(driveRoot, fileName));

                // Reached only when both enumerations finished without throwing. It marks that the
                // root was readable, whether or not any directory exists.
                foundOneDirectory = true;
            }
            catch (PathTooLongException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (Exception e)
            {
                Log.Add(s_logSource, e);
                // Only exceptions outside the listed path and IO types are logged and rethrown.
                // The listed ones are swallowed and only leave the device marked as not empty.
                throw;
            }

            // An unreadable root leaves foundOneDirectory false, so a drive that could not be
            // listed counts as not empty. Clean then reports a failure instead of a success it
            // cannot confirm.
            IsEmpty = foundOneDirectory && !hasFiles;
            // IsEmpty has a plain auto-property setter, so this notification is raised here on
            // every update, even when the value is unchanged.
            OnPropertyChanged(s_isEmptyChanged);
        }

        /// <summary>
        /// Refreshes the files on the device.
        /// </summary>
        public void RefreshFiles()
        {
            // Both errors are reset first. Otherwise an error left from a previous refresh would
            // make GetRluFiles return nothing.
            LastError = null;
            LastSettingsError = null;

            // Old entries are disposed before rescanning so their file handles are released and
            // Files does not keep stale items.
            if (m_files.Any())
            {
                foreach (RluFile file in m_files)
                    file.Dispose();
                m_files.Clear();
            }

            // Sets Folder and may set LastSettingsError. Settings errors never block the RLU scan
            // below, which checks only LastError.
            UpdateFolder();
            UpdateIsEmpty();

            // An empty device, or one whose root could not be read, is not scanned, so Files stays
            // empty.
            if (!IsEmpty)
            {
                var rluFiles = GetRluFiles();

                if (rluFiles.Any())
                {
                    // If the scan failed partway, the partial list is disposed. Files then holds
                    // either a complete scan or nothing.
                    if (string.IsNullOrEmpty(LastError))
                        m_files.AddRange(rluFiles);
                    else
                        foreach (var rluFile in rluFiles)
                            rluFile.Dispose();
                }
            }

            // A dirty volume is reported only when no scan error was set, so the more specific
            // error takes precedence.
            if (string.IsNullOrEmpty(LastError) && DeviceInfo.IsVolumeDirty)
                LastError = ManagerResources.Error_VolumeDirty;

            // Recomputed on every refresh. An empty Files makes the device configurable.
            UpdateIsConfigurable();
        }

        /// <summary>
        /// Searches the device for rlu.xml files that sit in the same folder as at least one RLU file.
        /// If exactly one such file is found, <see cref="Folder"/> is set to the folder containing it,
        /// because it means the device has been previously formatted (or cleaned) and there are existing
        /// RLU files present. Otherwise, <see cref="Folder"/> is simply set to DeviceInfo.Name.
        /// </summary>
        private void UpdateFolder()
        {
            List<string> paths = new List<string>();
            FindSettingsFilePaths(DeviceInfo.Name, paths);

            string configPath = null;
            // No match leaves Folder at the drive root silently. More than one match sets a
            // settings error and also falls back to the root.
            switch (paths.Count)
            {
                case 0: break;
                case 1:
                    configPath = paths.Single();
                    break;
                default:
                    LastSettingsError = ManagerResources.Error_MultipleRluConfigFiles;
                    break;
            }

            // Example: "E:\Data\rlu.xml" gives Folder "E:\Data".
            Folder = string.IsNullOrEmpty(configPath) ?
                DeviceInfo.Name : Directory.GetParent(configPath).FullName;
        }

        /// <summary>
        /// Search the specified folder for any rlu.xml files.
        /// </summary>
        /// <param name="folder">The folder to explore.</param>
        /// <param name="settingsFilePaths">A list of paths to rlu.xml files that are found.</param>
        private void FindSettingsFilePaths(string folder, List<string> settingsFilePaths)
        {
            try
            {
                // The search covers all subdirectories. An exception ends it, but paths added
                // before the exception stay in the list and may still be used.
                foreach (var file in Directory.EnumerateFiles(folder, s_settingsXmlFileName, SearchOption.AllDirectories))
                {
                    // Only keep settings files that sit beside at least one RLU file
                    if (Directory.EnumerateFiles(Path.GetDirectoryName(file), s_rluFileNameFilter, SearchOption.TopDirectoryOnly).Any())
                        settingsFilePaths.Add(file);
                }
            }
            catch (DirectoryNotFoundException)
            {
                // These errors go to LastSettingsError, not LastError, so they do not abort the
                // RLU file scan.
                LastSettingsError = ManagerResources.Error_DirectoryNotFound;
            }
            catch (PathTooLongException)
            {
                LastSettingsError = ManagerResources.Error_PathTooLong;
            }
            catch (System.Security.SecurityException)
            {
                LastSettingsError = ManagerResources.Error_UnauthorisedAccess;
            }
            catch (UnauthorizedAccessException)
            {
                LastSettingsError = ManagerResources.Error_UnauthorisedAccess;
            }
            catch (ArgumentException)
            {
                LastSettingsError = ManagerResources.Error_InvalidPathFormat;
            }
            catch (IOException)
            {
                LastSettingsError = ManagerResources.Error_InputOutput;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="RluFile"/> instances from the attached device.
        /// </summary>
        /// <returns>
        /// A collection of <see cref="RluFile"/> instances.
        /// </returns>
        private List<RluFile> GetRluFiles()
        {
            var rluFiles = new List<RluFile>();

            // Abort check.
            if (!string.IsNullOrEmpty(LastError))
                return rluFiles;

            try
            {
                // A failure opening one file is recorded on that file's RluFile and scanning
                // continues. A failure enumerating sets LastError and returns what was collected
                // so far.
                foreach (var file in Directory.EnumerateFiles(DeviceInfo.Name, s_rluFileNameFilter, SearchOption.AllDirectories))
                {
                    // Setup proxies. An exception means for what ever reason the file is not accessible and will remain as Proxy
                    RemovableStorageFile removableStorageFile = null;
                    // removableStorageFile stays null when opening fails. The RluFile is still
                    // created with the error, and UpdateIsConfigurable skips entries without a
                    // file.
                    string errorMessage = null;
                    // Derived exceptions must be caught ahead of their bases: FileNotFound and
                    // DirectoryNotFound before IOException, ArgumentOutOfRange before
                    // ArgumentException. Moving a base earlier is a compile error.
                    try
                    {
                        // Try creating a removable storage file, if this does not work the file is corrupted
                        // otherwise we have a valid file. This does not specify anything on the content of the file
                        // leaving this our for now.
                        removableStorageFile = new RemovableStorageFile(file);
                    }
                    catch (DirectoryNotFoundException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileDirectoryNotFound, file); }
                    catch (UnauthorizedAccessException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileUnauthorisedAccess, file); }
                    catch (FileNotFoundException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileDirectoryNotFound, file); }
                    catch (NotSupportedException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileCannotAccess, file); }
                    catch (InvalidDataException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileInputOutput, file); }
                    catch (IOException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileInputOutput, file); }
                    catch (ArgumentOutOfRangeException) { errorMessage = string.Format(CultureInfo.CurrentCulture, ManagerResources.Error_RluFileInputOutput, file); }
                    catch (ArgumentException ae) { errorMessage = ae.Message; }

                    // Finally add the proxy, with the error (if any)
                    var rluFile = new RluFile(this, removableStorageFile, file, errorMessage);
                    rluFiles.Add(rluFile);
                }
            }
            catch (DirectoryNotFoundException) { LastError = ManagerResources.Error_DirectoryNotFound; }
            catch (PathTooLongException) { LastError = ManagerResources.Error_PathTooLong; }
            catch (System.Security.SecurityException) { LastError = ManagerResources.Error_UnauthorisedAccess; }
            catch (UnauthorizedAccessException) { LastError = ManagerResources.Error_UnauthorisedAccess; }
            catch (ArgumentException) { LastError = ManagerResources.Error_InvalidPathFormat; }
            catch (IOException) { LastError = ManagerResources.Error_InputOutput; }

            return rluFiles;
        }

        /// <summary>
        /// Determines the is non system item.
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        /// <returns><c>true</c> if the attributes specify, <c>false</c>.</returns>
        private static bool IsNonSystemItem(FileAttributes attributes) =>
            !attributes.HasFlag(FileAttributes.Hidden) && !attributes.HasFlag(FileAttributes.System);

        /// <summary>
        /// Determines the is non system directory.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <returns><c>true</c> if the directory path specifies, <c>false</c>.</returns>
        private static bool IsNonSystemDirectory(string directoryPath) =>
            IsNonSystemItem(new DirectoryInfo(directoryPath).Attributes) &&
            !s_systemDirectories.Contains(new DirectoryInfo(directoryPath).Name);

        /// <summary>
        /// Determines the is non system file.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns><c>true</c> if the file name specifies, <c>false</c>.</returns>
        private static bool IsNonSystemFile(string directoryPath, string fileName) =>
            IsNonSystemItem(new FileInfo(Path.Combine(directoryPath, fileName)).Attributes) &&
            !s_systemfiles.Contains(new FileInfo(Path.Combine(directoryPath, fileName)).Name);

        /// <summary>
        /// Updates the is configurable.
        /// </summary>
        public void UpdateIsConfigurable()
        {
            // The device is not configurable while any opened file has an outing offloading or
            // pending offload. Files that failed to open are ignored, and an empty list gives
            // true.
            IsConfigurable = !m_files.Where(file => file.RemovableStorageFile != null)
                .Any(file => file.RemovableStorageFile.Outings.Any(outing =>
                    outing.Status.State == OutingOffloadState.Processing ||
                    outing.Status.State == OutingOffloadState.Pending));
        }

        #region INotifyPropertyChanged support

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="args">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}

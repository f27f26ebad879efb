/*
 * Tracks firmware, setup and merge-file updates for the connected devices. A background check
 * thread fetches an XML list for each device and filters it against the application version, the
 * code package cache and files already on disk. It then publishes the resulting groups into
 * Updates on the UI dispatcher. A separate download thread fetches the selected items, adds
 * firmware to the code package cache, copies setups and merge files into their directories, and
 * removes the fetched items from their groups. Both threads poll one shared cancel event, and
 * Reset signals it and joins them before new work starts. The list and last check time persist in
 * a versioned binary file that is loaded on construction and saved on dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Qualefen.Chp.CodePackage;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Shell.GlobalSettings.Upgrade.DeviceUpdates;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Shell.Setup;
using DordaVio.Toolset.Shell.Setup.Comparison;
using CodePackage = Qualefen.Chp.CodePackage.CodePackage;
using Version = System.Version;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    /// <summary>
    /// Service to query for updates, view update information and download updates (firmware, setups, merge files).
    /// Normally only a single service is active, access using <see cref="DordaVio.Toolset.Shell.ShellBootstrapper.Instance"/>.
    /// </summary>
    public sealed class DeviceUpdatesService : UpdateService
    {
        #region Constants

        /// <summary>
        /// Captured when the type is first initialized, so the type must first be used on the UI
        /// thread. Every worker result and every state notification is marshalled through this
        /// dispatcher, which keeps Updates and State changes on one thread.
        /// </summary>
        private static readonly Dispatcher s_dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Source of the device lists that the check thread snapshots; it is also handed to the
        /// device name cache.
        /// </summary>
        private readonly EthernetService m_ethernetService;
        /// <summary>
        /// Supplies the device versions and auxiliary device names used by
        /// DoesFirmwareReleasePassFilter; its Updated event re-runs filtering on every group. It is
        /// set to null on dispose after the handler is removed.
        /// </summary>
        private DeviceNameCache m_deviceNameCache;
        /// <summary>
        /// Firmware whose code package file name is already cached is never offered, and downloaded
        /// firmware is added here.
        /// </summary>
        private readonly CodePackageCache m_codePackageCache;

        /// <summary>
        /// Cached once so each State notification reuses the same arguments instead of allocating.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_stateChangedEventArgs = new PropertyChangedEventArgs("State");

        /// <summary>
        /// Format version written first by Save. Load accepts 1 through this value; version 1 files
        /// lack the release note path.
        /// </summary>
        private const int s_currentVersion = 2;
        /// <summary>
        /// Used as the log source, the base service name and the download thread name.
        /// </summary>
        private const string s_source = "DeviceUpdatesService";

        #endregion // Constants

        #region Fields

        /// <summary>
        /// Shared cancel signal for the check and download threads, which poll it with WaitOne(0)
        /// between items. It is manual-reset so it stays signalled until Reset clears it, after
        /// both threads have been joined.
        /// </summary>
        private readonly ManualResetEvent m_cancel = new ManualResetEvent(false);
        /// <summary>
        /// Polled by the release note download loop, separately from the check and download
        /// threads.
        /// </summary>
        private readonly ManualResetEvent m_releaseNoteCancel = new ManualResetEvent(false);

        private DeviceUpdateState m_state;

        /// <summary>
        /// At most one check thread and one download thread exist, and Reset joins and clears both.
        /// </summary>
        private Thread m_checkThread;
        private Thread m_downloadThread;

        /// <summary>
        /// Lazily cached copy of the AllowCheckToFindMajorVersions setting. Null means not yet
        /// read; RefreshAllowMajorVersions sets it back to null.
        /// </summary>
        private bool? m_allowMajorVersions;

        /// <summary>
        /// Binary file read by Load and written by Save; the constructor rejects a null, empty or
        /// whitespace path.
        /// </summary>
        private readonly string m_persistenceFilePath;

        #endregion // Fields

        #region Constructors

        internal DeviceUpdatesService(
            string persistenceFilePath,
            EthernetService ethernetService,
            CodePackageCache codePackageCache)
            : base(s_source)
        {
            // The exception is thrown for whitespace and empty paths too, not only null.
            if (string.IsNullOrWhiteSpace(persistenceFilePath))
            {
                throw new ArgumentNullException("persistenceFilePath");
            }

            m_persistenceFilePath = persistenceFilePath;

            m_ethernetService = ethernetService;
            m_codePackageCache = codePackageCache;

            m_deviceNameCache = new DeviceNameCache(ethernetService);
            // Device list changes can change which firmware passes the major-version filter, so
            // each update re-filters the groups.
            m_deviceNameCache.Updated += m_deviceNameCache_Updated;

            // Load runs before the automatic check so that LastCheckTime reflects the persisted
            // value when deciding whether to check again.
            Load();

            // Perform automatic check for updates if appropriate
            if (Settings.Default.CheckForUpdatesOnStartup && Settings.Default.CheckForDeviceUpdates)
            {
                // Compares UTC calendar days, so at most one automatic check runs per UTC day. A
                // check at 23:50 UTC allows another at 00:10 UTC.
                DateTime lastCheckDate = LastCheckTime.Date;
                if (!lastCheckDate.Equals(DateTime.UtcNow.Date))
                {
                    // Reset(true) inside this call clears the groups just loaded before the new
                    // check starts.
                    CheckForUpdates();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Signals cancel and joins both worker threads before saving, so the saved list is
                // not part of a check or download still in progress.
                Reset(false);

                if (m_deviceNameCache != null)
                {
                    m_deviceNameCache.Updated -= m_deviceNameCache_Updated;
                    m_deviceNameCache.Dispose();
                    m_deviceNameCache = null;
                }

                // Saves even though the threads were cancelled; Updates still holds whatever list
                // was current.
                Save();
            }

            base.Dispose(disposing);
        }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// Gets all the available updates.
        /// </summary>
        public ObservableCollection<DeviceUpdateGroup> Updates { get; } = new ObservableCollection<DeviceUpdateGroup>();

        /// <summary>
        /// Gets the current status.
        /// </summary>
        public DeviceUpdateState State
        {
            // Written from worker threads as well as the dispatcher; the notification is
            // marshalled by OnStateChanged.
            get { return m_state; }

            private set
            {
                // Setting the same state again logs nothing and raises no event.
                if (m_state != value)
                {
                    Log.Add(Severity.Information, s_source, "State changed from {0} to {1}", m_state.ToString(), value.ToString());
                    m_state = value;
                    // Any state change clears LastError, so callers that report an error must set
                    // LastError after changing State, as DownloadThreadProc does.
                    LastError = null;
                    OnStateChanged();
                }
            }
        }

        private bool AllowMajorVersions
        {
            // The setting is read at most once until RefreshAllowMajorVersions clears the cache.
            get
            {
                if (!m_allowMajorVersions.HasValue)
                {
                    m_allowMajorVersions = Settings.Default.AllowCheckToFindMajorVersions;
                }

                return m_allowMajorVersions.Value;
            }
        }

#endregion // Properties

#region Events

        /// <summary>
        /// Raised when <see cref="State"/> changes.
        /// </summary>
        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            // Called from any thread; off the dispatcher it re-queues itself with BeginInvoke and
            // returns without waiting.
            if (s_dispatcher.CheckAccess())
            {
                // The queued call may run after dispose, so handlers are skipped once the service
                // is disposed.
                if (!IsDisposed)
                {
                    // Raises both the dedicated event and PropertyChanged for "State", so direct
                    // subscribers and bindings both see the change.
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged(s_stateChangedEventArgs);
                }
            }
            else
            {
                s_dispatcher.BeginInvoke(new Action(OnStateChanged));
            }
        }

        #endregion // Events

        #region Methods

        /// <summary>
        /// The layout must match Save exactly: a version, the last check time, then for each group
        /// its name and counts followed by firmware fields, setup locations and merge file
        /// locations.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(m_persistenceFilePath))
                {
                    using (FileStream fs = File.OpenRead(m_persistenceFilePath))
                    using (BinaryReader br = new BinaryReader(fs, Encoding.Default, true))
                    {
                        int version = br.ReadInt32();
                        // A version of zero, a negative version or a version above
                        // s_currentVersion skips the whole body and is only logged as a warning.
                        if (version > 0 && version <= s_currentVersion)
                        {
                            // Only set when the version is accepted; otherwise LastCheckTime keeps
                            // its prior value.
                            LastCheckTime = br.ReadDateTime();

                            int groupCount = br.ReadInt32();
                            for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                            {
                                string groupName = br.ReadString();
                                DeviceUpdateGroup group = new DeviceUpdateGroup(this, groupName);

                                int firmwareUpdateCount = br.ReadInt32();
                                for (int firmwareUpdateIndex = 0; firmwareUpdateIndex < firmwareUpdateCount; firmwareUpdateIndex++)
                                {
                                    string name = br.ReadString();
                                    string location = br.ReadString();
                                    int major = br.ReadInt32();
                                    int minor = br.ReadInt32();
                                    int update = br.ReadInt32();
                                    bool isBeta = br.ReadBoolean();
                                    DateTime date = br.ReadDateTime();
                                    int toolsetMajorMinimum = br.ReadInt32();
                                    int toolsetMinorMinimum = br.ReadInt32();
                                    string releaseNotePath = null;
                                    if (version > 1)
                                    {
                                        // Version 2 files carry the extracted release note path.
                                        // Empty means none, and a path whose file was removed
                                        // since the last run is dropped so the notes are
                                        // downloaded again.
                                        releaseNotePath = br.ReadString();
                                        if (!string.IsNullOrEmpty(releaseNotePath)
                                            && !File.Exists(releaseNotePath))
                                        {
                                            releaseNotePath = null;
                                        }
                                    }

                                    // Beta releases are still read so the stream stays aligned,
                                    // but are discarded when beta updates are not allowed.
                                    if (AllowBeta || !isBeta)
                                    {
                                        DeviceFirmwareRelease release = new DeviceFirmwareRelease(
                                            name,
                                            new DeviceUpdates.FirmwareRelease
                                            {
                                                Location = location,
                                                Major = major,
                                                Minor = minor,
                                                Update = update,
                                                IsBeta = isBeta,
                                                Date = date,
                                                ToolsetMajorMinimum = toolsetMajorMinimum,
                                                ToolsetMinorMinimum = toolsetMinorMinimum
                                            });
                                        release.ReleaseNotePath = releaseNotePath;
                                        group.FirmwareUpdates.Add(release);
                                    }
                                }

                                int setupCount = br.ReadInt32();
                                for (int setupIndex = 0; setupIndex < setupCount; setupIndex++)
                                {
                                    string setupLocation = br.ReadString();
                                    group.Setups.Add(new DeviceUpdates.AdditionalItem { Location = setupLocation });
                                }

                                int mergeFileCount = br.ReadInt32();
                                for (int mergeFileIndex = 0; mergeFileIndex < mergeFileCount; mergeFileIndex++)
                                {
                                    string mergeFileLocation = br.ReadString();
                                    group.MergeFiles.Add(new DeviceUpdates.AdditionalItem { Location = mergeFileLocation });
                                }

                                // Each group is added as soon as it is read, so if a later group
                                // fails to read, earlier groups stay loaded.
                                Updates.Add(group);
                            }

                            Log.Add(Severity.Information, s_source, "Loaded '{0}'", m_persistenceFilePath);
                        }
                        else
                        {
                            Log.Add(Severity.Warning, s_source, "'{0}' was saved in a newer version of software, can't read", m_persistenceFilePath);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to open '{0}': {1}", m_persistenceFilePath, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to open '{0}': {1}", m_persistenceFilePath, ex.Message);
            }

            // Always runs, even after a failed or rejected read. The state is Checked only when at
            // least one group is loaded.
            State = Updates.Any() ? DeviceUpdateState.Checked : DeviceUpdateState.Idle;
        }

        private void Save()
        {
            try
            {
                // OpenWrite neither truncates nor replaces an existing file, which is why the
                // length is trimmed at the end.
                using (FileStream fs = File.OpenWrite(m_persistenceFilePath))
                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.Default, true))
                {
                    bw.Write(s_currentVersion);
                    // Writes the same field order that Load reads, and always uses the newest
                    // format version.
                    bw.Write(LastCheckTime);

                    // Groups
                    bw.Write(Updates.Count);
                    foreach (DeviceUpdateGroup updateGroup in Updates)
                    {
                        bw.Write(updateGroup.Name);

                        // Firmware updates
                        bw.Write(updateGroup.FirmwareUpdates.Count);
                        foreach (DeviceFirmwareRelease release in updateGroup.FirmwareUpdates)
                        {
                            bw.Write(release.Name);
                            bw.Write(release.Release.Location);
                            bw.Write(release.Release.Major);
                            bw.Write(release.Release.Minor);
                            bw.Write(release.Release.Update);
                            bw.Write(release.Release.IsBeta);
                            bw.Write(release.Release.Date);
                            bw.Write(release.Release.ToolsetMajorMinimum);
                            bw.Write(release.Release.ToolsetMinorMinimum);
                            // A null release note path is written as an empty string, which Load
                            // reads back as no path.
                            bw.Write(release.ReleaseNotePath ?? string.Empty);
                        }

                        // Setups
                        bw.Write(updateGroup.Setups.Count);
                        foreach (DeviceUpdates.AdditionalItem setup in updateGroup.Setups)
                        {
                            bw.Write(setup.Location);
                        }

                        // Merge Files
                        bw.Write(updateGroup.MergeFiles.Count);
                        foreach (DeviceUpdates.AdditionalItem mergeFile in updateGroup.MergeFiles)
                        {
                            bw.Write(mergeFile.Location);
                        }
                    }

                    // Cuts off any bytes left over from an earlier, longer file; without this, the
                    // old tail would follow the new data.
                    fs.SetLength(fs.Position);
                }

                Log.Add(Severity.Information, s_source, "Saved '{0}'", m_persistenceFilePath);
            }
            catch (IOException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to save '{0}': {1}", m_persistenceFilePath, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to save '{0}': {1}", m_persistenceFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Checks for updates using the configured download root and path.
        /// </summary>
        public void CheckForUpdates()
        {
            // Blocks the caller until any running check or download sees the cancel signal and
            // exits, then empties the list.
            Reset(true);
            State = DeviceUpdateState.Checking;

            // A dedicated thread, not the thread pool, so that Reset can Join it.
            m_checkThread = new Thread(CheckThreadProc)
            {
                Name = "DeviceUpdatesService.CheckThreadProc"
            };
            m_checkThread.Start();
        }

        /// <summary>
        /// Cancels the action (checking or downloading).
        /// </summary>
        public void CancelUpdates()
        {
            // The list is kept, so cancelling a check that already cleared the list ends in Idle,
            // while cancelling a download returns to Checked.
            Reset(false);
            State = Updates.Any() ? DeviceUpdateState.Checked : DeviceUpdateState.Idle;
        }

        /// <summary>
        /// Every path that starts or abandons work goes through here. Because the workers only
        /// queue their results with BeginInvoke and never wait on the dispatcher, joining them from
        /// the UI thread cannot deadlock.
        /// </summary>
        private void Reset(bool clearUpdates)
        {
            // Signalled before joining, because the workers exit only after seeing this signal or
            // finishing their lists.
            m_cancel.Set();

            if (m_checkThread != null)
            {
                m_checkThread.Join();
                m_checkThread = null;
            }

            if (m_downloadThread != null)
            {
                m_downloadThread.Join();
                m_downloadThread = null;
            }

            if (clearUpdates)
            {
                Updates.Clear();
            }

            Progress = 0;
            // Cleared only after both threads have ended, so the next worker does not start in a
            // cancelled state.
            m_cancel.Reset();
        }

        /// <summary>
        /// Opens the release notes of <paramref name="group"/>.
        /// </summary>
        public void OpenReleaseNotes(DeviceUpdateGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            // Runs on the thread pool, so the downloads and file opening do not block the caller.
            Task.Run(() =>
            {
                DownloadAndOpenReleaseNotes(group);
            });
        }

        private void DownloadAndOpenReleaseNotes(DeviceUpdateGroup group)
        {
            // A group already marked as downloading skips straight to opening whatever notes
            // exist. The flag is set on the group before the loop and cleared after it.
            if (!group.IsServiceDownloadingReleaseNotes)
            {
                group.ErrorDownloadingReleaseNotes = false;

                // Selects releases that passed the filter but have no note path, or whose note
                // file has gone missing.
                var groupsWithoutReleaseNotes = group.FilteredFirmwareUpdates.Where(u => string.IsNullOrEmpty(u.ReleaseNotePath) || !File.Exists(u.ReleaseNotePath));
                // Counted once before the loop to fix the progress denominator. With 4 releases,
                // progress reads 25, 50, 75 and 100.
                int groupsWithoutReleaseNotesCount = groupsWithoutReleaseNotes.Count();
                if (groupsWithoutReleaseNotesCount > 0)
                {
                    group.ReleaseNotesDownloadProgress = 0;
                    group.IsServiceDownloadingReleaseNotes = true;

                    bool hasError = false;
                    int index = 0;
                    foreach (DeviceFirmwareRelease release in groupsWithoutReleaseNotes)
                    {
                        // Create temporary directory
                        string tempDownloadDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        Directory.CreateDirectory(tempDownloadDirectory);

                        // Download release notes
                        string fileName = Path.GetFileName(release.Release.Location);
                        string downloadLocation = $"{Settings.Default.UpdatesDownloadRoot}{release.Release.Location}";
                        string downloadTargetPath = Path.Combine(tempDownloadDirectory, fileName);
                        string errorMessage;
                        if (WebFile.Download(downloadLocation, downloadTargetPath, false, m_releaseNoteCancel, e => { }, out errorMessage))
                        {
                            string tempReleaseNoteDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                            string extractedFilePath;
                            // Extraction goes to a second random directory. The extracted path is
                            // kept on the release so Save persists it and later calls reuse it.
                            if (ExtractReleaseNoteFile(downloadTargetPath, tempReleaseNoteDirectory, false, out extractedFilePath, out errorMessage))
                            {
                                release.ReleaseNotePath = extractedFilePath;
                            }
                        }

                        // Remember if we failed at least once to report it at the end
                        if (!hasError && !string.IsNullOrEmpty(errorMessage))
                        {
                            hasError = true;
                        }

                        // Advance progress display
                        index++;
                        group.ReleaseNotesDownloadProgress = index * 100 / groupsWithoutReleaseNotesCount;

                        // Has the download been cancelled?
                        if (m_releaseNoteCancel.WaitOne(0))
                        {
                            m_releaseNoteCancel.Reset();
                        }
                    }

                    group.IsServiceDownloadingReleaseNotes = false;
                    group.ErrorDownloadingReleaseNotes = hasError;
                }
            }

            // Opens every filtered release that has a note path, including notes extracted in
            // earlier calls or restored by Load.
            foreach (DeviceFirmwareRelease release in group.FilteredFirmwareUpdates.Where(u => !string.IsNullOrEmpty(u.ReleaseNotePath)))
            {
                OpenReleaseNoteFile(release.ReleaseNotePath);
            }
        }

        /// <summary>
        /// Downloads the given updates.
        /// </summary>
        public void Download(IEnumerable<DeviceFirmwareRelease> firmwareUpdates, IEnumerable<DeviceUpdates.AdditionalItem> setups, IEnumerable<DeviceUpdates.AdditionalItem> mergeFiles)
        {
            // Stops any running check or download but keeps the list, because the items passed in
            // belong to its groups.
            Reset(false);
            State = DeviceUpdateState.StartingDownload;

            m_downloadThread = new Thread(() =>
            {
                DownloadThreadProc(firmwareUpdates.ToList(), setups.ToList(), mergeFiles.ToList());
            })
            {
                Name = s_source
            };
            m_downloadThread.Start();
        }

        /// <summary>
        /// The three phases share one running index so progress spans all items. With 2 firmware, 1
        /// setup and 1 merge file, progress reads 25, 50, 75, 100.
        /// </summary>
        private void DownloadThreadProc(List<DeviceFirmwareRelease> firmwareUpdates, List<DeviceUpdates.AdditionalItem> setups, List<DeviceUpdates.AdditionalItem> mergeFiles)
        {
            State = DeviceUpdateState.Downloading;

            int index = 1;
            int totalCount = firmwareUpdates.Count + setups.Count + mergeFiles.Count;
            // Starts as cancelled and is cleared only when all three phases finish with no cancel
            // signal.
            bool canceled = true;

            string firmwareUpdatesErrorMessage;
            // Firmware always runs; each later phase runs only if nothing cancelled the one before
            // it.
            DownloadFirmwareUpdates(firmwareUpdates, ref index, totalCount, out firmwareUpdatesErrorMessage);

            string setupsErrorMessage = null;
            string mergeFilesErrorMessage = null;
            if (!m_cancel.WaitOne(0))
            {
                DownloadSetups(setups, ref index, totalCount, out setupsErrorMessage);
                if (!m_cancel.WaitOne(0))
                {
                    DownloadMergeFiles(mergeFiles, ref index, totalCount, out mergeFilesErrorMessage);
                    if (!m_cancel.WaitOne(0))
                    {
                        // Set explicitly because the per-item progress may not reach 100 when the
                        // lists are empty.
                        Progress = 100;
                        canceled = false;
                    }
                }
            }

            // Updates is changed only on the dispatcher, so the clean-up is queued there and this
            // thread then ends.
            s_dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    if (!canceled)
                    {
                        // After a completed run, every requested item leaves its group even if its
                        // own download failed; failures are reported through LastError. Single
                        // requires each item to sit in exactly one group and throws otherwise.
                        foreach (DeviceFirmwareRelease release in firmwareUpdates)
                        {
                            Updates.Single(u => u.FirmwareUpdates.Contains(release)).FirmwareUpdates.Remove(release);
                        }

                        foreach (DeviceUpdates.AdditionalItem setup in setups)
                        {
                            Updates.Single(u => u.Setups.Contains(setup)).Setups.Remove(setup);
                        }

                        foreach (DeviceUpdates.AdditionalItem mergeFile in mergeFiles)
                        {
                            Updates.Single(u => u.MergeFiles.Contains(mergeFile)).MergeFiles.Remove(mergeFile);
                        }

                        // Iterates over a copy so empty groups can be removed from Updates during
                        // the loop.
                        foreach (DeviceUpdateGroup group in Updates.ToList())
                        {
                            if (group.IsEmpty)
                            {
                                Updates.Remove(group);
                            }
                        }
                    }

                    // Joins this download thread, which has already queued this call and is about
                    // to exit, and clears the cancel signal.
                    Reset(false);

                    if (canceled)
                    {
                        State = DeviceUpdateState.Checked;
                    }
                    else
                    {
                        State = DeviceUpdateState.Idle;
                        // Set after State because the State setter clears LastError. It joins the
                        // first error of each phase with line breaks and skips empty ones.
                        LastError = string.Join("\r\n", new[] { firmwareUpdatesErrorMessage, setupsErrorMessage, mergeFilesErrorMessage }.Where(s => !string.IsNullOrEmpty(s)));
                    }
                }
            }));
        }

        /// <summary>
        /// errorMessage keeps only the first failure in this phase; later failures are logged but
        /// not reported.
        /// </summary>
        private void DownloadFirmwareUpdates(List<DeviceFirmwareRelease> firmwareUpdates, ref int index, int totalCount, out string errorMessage)
        {
            errorMessage = null;

            if (firmwareUpdates.Any())
            {
                Log.Add(Severity.Details, s_source, "Downloading {0} firmware updates...", firmwareUpdates.Count);

                int downloadCount = 0;

                // All archives of this batch share one random temporary folder, and each archive
                // is deleted after it is processed.
                string downloadFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(downloadFolder);

                foreach (DeviceFirmwareRelease release in firmwareUpdates)
                {
                    string name = Path.GetFileName(release.Release.Location);
                    Log.Add(Severity.Details, s_source, "Downloading {0}", name);

                    string downloadUri = Settings.Default.UpdatesDownloadRoot + release.Release.Location;
                    string fileTargetPath = Path.Combine(downloadFolder, name);

                    string fileErrorMessage;
                    if (WebFile.Download(downloadUri, fileTargetPath, false, m_cancel, e => { }, out fileErrorMessage))
                    {
                        downloadCount++;

                        string extractedDirectoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        string codePackagePath;
                        string metadataPackagePath;
                        // Extracts into its own random folder and looks for a code package file.
                        // On success, later log lines use the code package name instead of the
                        // archive name.
                        if (ExtractFile(fileTargetPath, extractedDirectoryPath, false, CodePackage.FileExtensionWithPeriod, false, out codePackagePath, out metadataPackagePath, out fileErrorMessage))
                        {
                            name = Path.GetFileName(codePackagePath);

                            // Add to code package cache
                            CodePackage codePackage;
                            if (m_codePackageCache.TryAdd(codePackagePath, out codePackage, out fileErrorMessage))
                            {
                                Log.Add(Severity.Details, s_source, "Added '{0}' to the code package cache", name);
                            }
                            else
                            {
                                Log.Add(Severity.Error, s_source, "Failed to add '{0}' to the code package cache ({1})", name, fileErrorMessage);
                                if (string.IsNullOrEmpty(errorMessage))
                                {
                                    errorMessage = string.Format(CultureInfo.CurrentCulture, UpgradeResources.FailedToAddXToCodePackageCacheY, name, fileErrorMessage);
                                }
                            }
                        }
                        else if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = fileErrorMessage;
                        }
                    }
                    else if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = fileErrorMessage;
                    }

                    // Deleted whether or not the download or extraction succeeded.
                    FileExtensions.TryDelete(fileTargetPath);

                    // The division only runs inside the loop, where totalCount is at least 1, so
                    // it cannot divide by zero.
                    Progress = index * 100 / totalCount;
                    index++;

                    // Polled after each file, so a cancel finishes the current file before
                    // stopping.
                    if (m_cancel.WaitOne(0))
                    {
                        break;
                    }
                }

                Log.Add(Severity.Details, s_source, "Downloaded {0} firmware updates", downloadCount);
            }
            else
            {
                Log.Add(Severity.Details, s_source, "No firmware updates to download");
            }
        }

        /// <summary>
        /// Same pattern as the firmware phase, but files go straight into the setups directory
        /// without extraction or caching.
        /// </summary>
        private void DownloadSetups(List<DeviceUpdates.AdditionalItem> setups, ref int index, int totalCount, out string errorMessage)
        {
            errorMessage = null;

            if (setups.Any())
            {
                Log.Add(Severity.Details, s_source, "Downloading {0} setups...", setups.Count);

                int downloadCount = 0;

                foreach (DeviceUpdates.AdditionalItem setup in setups)
                {
                    string name = Path.GetFileName(setup.Location);
                    Log.Add(Severity.Details, s_source, "Downloading {0}", name);

                    string downloadUri = Settings.Default.UpdatesDownloadRoot + setup.Location;
                    // The target name is the file name from the remote location, so
                    // ProcessAdditionalItems finds it there on the next check and no longer offers
                    // it.
                    string fileTargetPath = Path.Combine(SetupSectionViewModel.SetupsDirectory, name);
                    string fileErrorMessage;
                    if (WebFile.Download(downloadUri, fileTargetPath, false, m_cancel, e => { }, out fileErrorMessage))
                    {
                        downloadCount++;
                    }
                    else if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = fileErrorMessage;
                    }

                    // Shares the running index with the other phases.
                    Progress = index * 100 / totalCount;
                    index++;

                    if (m_cancel.WaitOne(0))
                    {
                        break;
                    }
                }

                Log.Add(Severity.Details, s_source, "Downloaded {0} setups", downloadCount);
            }
            else
            {
                Log.Add(Severity.Details, s_source, "No setups to download");
            }
        }

        /// <summary>
        /// Same pattern as the setup phase, writing straight into the merge files directory.
        /// </summary>
        private void DownloadMergeFiles(List<DeviceUpdates.AdditionalItem> mergeFiles, ref int index, int totalCount, out string errorMessage)
        {
            errorMessage = null;

            if (mergeFiles.Any())
            {
                Log.Add(Severity.Details, s_source, "Downloading {0} merge files...", mergeFiles.Count);

                int downloadCount = 0;

                foreach (DeviceUpdates.AdditionalItem mergeFile in mergeFiles)
                {
                    string name = Path.GetFileName(mergeFile.Location);
                    Log.Add(Severity.Details, s_source, "Downloading {0}", name);

                    string downloadUri = Settings.Default.UpdatesDownloadRoot + mergeFile.Location;
                    // Placed where ProcessAdditionalItems looks for existing merge files, so the
                    // next check treats it as already present.
                    string fileTargetPath = Path.Combine(MergeFile.MergeFilesDirectory, name);
                    string fileErrorMessage;
                    if (WebFile.Download(downloadUri, fileTargetPath, false, m_cancel, e => { }, out fileErrorMessage))
                    {
                        downloadCount++;
                    }
                    else if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = fileErrorMessage;
                    }

                    // Shares the running index with the other phases.
                    Progress = index * 100 / totalCount;
                    index++;

                    if (m_cancel.WaitOne(0))
                    {
                        break;
                    }
                }

                Log.Add(Severity.Details, s_source, "Downloaded {0} merge files", downloadCount);
            }
            else
            {
                Log.Add(Severity.Details, s_source, "No merge files to download");
            }
        }

        /// <summary>
        /// Runs on the check thread. It builds groups in a local dictionary and publishes them only
        /// if no cancel arrived.
        /// </summary>
        private void CheckThreadProc()
        {
            string baseDownloadLocation = Settings.Default.UpdatesDownloadRoot;
            string manufacturer = UpdateSettings.Manufacturer;

            // Both device collections are copied into lists before checking starts, so the loops
            // run over a fixed snapshot.
            List<EthernetDevice> devices = m_ethernetService.Devices.Cast<EthernetDevice>().ToList();
            IEnumerable<AuxiliaryEthernetDevice> auxiliaryDevices = m_ethernetService.AuxiliaryDevices.Cast<AuxiliaryEthernetDevice>().ToList();
            // Shared by both loops, so a name that appears on several devices, or on both a device
            // and an auxiliary device, is checked only once.
            List<string> checkedDevices = new List<string>();
            // Keyed by collection name across all devices, so collections with the same name from
            // different devices merge into one group.
            Dictionary<string, DeviceUpdateGroup> updates = new Dictionary<string, DeviceUpdateGroup>();
            foreach (EthernetDevice device in devices)
            {
                // Only local discovery devices are checked. They are identified by their metadata
                // name, while auxiliary devices use their device name.
                if (!device.IsRemote && device.IsDiscoveryDevice)
                {
                    string name = device.Key.MetadataName;

                    // Ensure the same device isn't checked multiple times
                    if (!checkedDevices.Contains(name))
                    {
                        Log.Add(Severity.Information, s_source, "Checking for updates for device {0}", name);
                        checkedDevices.Add(name);
                        // Each list sits under the download root, then s_toolsetBase, the
                        // manufacturer and the device name with an .xml extension.
                        string sourceUri = $"{baseDownloadLocation}{s_toolsetBase}{manufacturer}/{name}.xml";
                        CheckForUpdates(name, sourceUri, updates);
                    }

                    if (m_cancel.WaitOne(0))
                    {
                        break;
                    }
                }
            }

            // The auxiliary pass is skipped entirely if the device pass was cancelled.
            if (!m_cancel.WaitOne(0))
            {
                foreach (AuxiliaryEthernetDevice auxiliaryDevice in auxiliaryDevices)
                {
                    string name = auxiliaryDevice.Key.DeviceName;

                    // Ensure the same device isn't checked multiple times
                    if (!checkedDevices.Contains(name))
                    {
                        Log.Add(Severity.Information, s_source, "Checking for updates for auxiliary device {0}", name);
                        checkedDevices.Add(name);
                        string sourceUri = $"{baseDownloadLocation}{s_toolsetBase}{manufacturer}/{name}.xml";
                        CheckForUpdates(name, sourceUri, updates);
                    }

                    if (m_cancel.WaitOne(0))
                    {
                        break;
                    }
                }
            }

            // Read once on the worker so the queued callback uses the result as of the end of the
            // check.
            bool complete = !m_cancel.WaitOne(0);
            s_dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    if (complete)
                    {
                        // Groups are published in name order. LastCheckTime only advances on a
                        // completed check, so a cancelled check does not suppress the next daily
                        // automatic check.
                        Updates.AddRange(updates.Values.OrderBy(u => u.Name));
                        LastCheckTime = DateTime.UtcNow;
                        State = Updates.Any() ? DeviceUpdateState.Checked : DeviceUpdateState.Idle;
                    }
                    else
                    {
                        // Reset(true) already emptied the list before the check began, so a
                        // cancelled check leaves no updates.
                        State = DeviceUpdateState.Idle;
                    }
                }
            }));
        }

        /// <summary>
        /// Merges one device's list into the shared dictionary. A failed download, a null result or
        /// a cancel adds nothing.
        /// </summary>
        private void CheckForUpdates(string name, string sourceUri, Dictionary<string, DeviceUpdateGroup> updates)
        {
            DeviceUpdates.Updates download;
            if (WebFile.TryDownloadXamlBlob(sourceUri, out download))
            {
                if (download != null && !m_cancel.WaitOne(0))
                {
                    // Need to group updates here due to shipping and release groups
                    foreach (UpdateCollection collection in download.UpdateCollections)
                    {
                        if (string.IsNullOrEmpty(collection.Name))
                        {
                            // If there is no entry, use the device name as the group name
                            collection.Name = string.Format(CultureInfo.CurrentCulture, UpgradeResources.XUpdates, name);
                        }

                        // Always create the group to ensure at least a placeholder is created even if no matching binaries are found
                        bool newGroup = false;
                        // A group found here came from an earlier device's collection with the
                        // same name and is extended in place.
                        if (!updates.TryGetValue(collection.Name, out DeviceUpdateGroup group))
                        {
                            group = new DeviceUpdateGroup(this, collection.Name);
                            newGroup = true;
                        }

                        ProcessFirmwareReleases(name, collection.FirmwareReleases, group);
                        ProcessAdditionalItems(name, collection.AdditionalItems, group);

                        // Add once group is populated
                        if (newGroup && !group.IsEmpty)
                        {
                            // New groups that received no items are dropped. Existing groups are
                            // already in the dictionary, so only new ones are added.
                            updates.Add(collection.Name, group);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The filter keeps a release only if beta releases are allowed or it is not beta, and the
        /// application version meets its toolset minimum. With the app at 4.2, a minimum of 4.1 or
        /// 3.9 passes; 4.3 or 5.0 fails.
        /// </summary>
        private void ProcessFirmwareReleases(string name, IEnumerable<DeviceUpdates.FirmwareRelease> firmwareReleases, DeviceUpdateGroup group)
        {
            Version currentAppVersion = CurrentApplicationVersion;

            var suitable = firmwareReleases.Where(r =>
                    (AllowBeta || !r.IsBeta)
                    && (((currentAppVersion.Major > r.ToolsetMajorMinimum)
                    || ((currentAppVersion.Major == r.ToolsetMajorMinimum)
                     && (currentAppVersion.Minor >= r.ToolsetMinorMinimum)))));

            bool foundNew = false;
            foreach (DeviceUpdates.FirmwareRelease release in suitable)
            {
                // The cache is matched by file name: the release file name with its extension
                // replaced by the code package extension.
                string codePackageName = Path.ChangeExtension(Path.GetFileName(release.Location), CodePackage.FileExtensionWithPeriod);
                if (!m_codePackageCache.ContainsFile(codePackageName))
                {
                    // Matching on Location avoids adding the same release twice when several
                    // devices contribute to one group.
                    if (!group.FirmwareUpdates.Any(u => u.Release.Location == release.Location))
                    {
                        // Is suitable, doesn't exist in the cache and is new to the list.
                        foundNew = true;
                        Log.Add(Severity.Information, s_source, "Detected new firmware {0}", codePackageName);
                        group.FirmwareUpdates.Add(new DeviceFirmwareRelease(name, release));
                    }
                }
                else
                {
                    Log.Add(Severity.Information, s_source, "Detected existing firmware {0}", codePackageName);
                }
            }

            if (!foundNew)
            {
                Log.Add(Severity.Information, s_source, "No firmware updates found for device {0}", name);
            }
        }

        /// <summary>
        /// Items are sorted by extension, compared without case: metadata package files become
        /// setups, merge file extensions become merge files, and anything else is only logged.
        /// </summary>
        private static bool ProcessAdditionalItems(string name, IEnumerable<DeviceUpdates.AdditionalItem> additionalItems, DeviceUpdateGroup group)
        {
            bool foundNew = false;
            foreach (DeviceUpdates.AdditionalItem item in additionalItems)
            {
                string fileName = Path.GetFileName(item.Location);
                string extension = Path.GetExtension(fileName);
                if (string.Equals(extension, MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase))
                {
                    // Skips items already in the group, then offers only files that are not yet on
                    // disk under the name a download would write.
                    if (!group.Setups.Any(s => s.Location == item.Location))
                    {
                        string targetPath = Path.Combine(SetupSectionViewModel.SetupsDirectory, fileName);
                        if (!FileExists(targetPath))
                        {
                            foundNew = true;
                            Log.Add(Severity.Information, s_source, "Detected new setup {0}", fileName);
                            group.Setups.Add(item);
                        }
                        else
                        {
                            Log.Add(Severity.Information, s_source, "Detected existing setup {0}", fileName);
                        }
                    }
                }
                else if (string.Equals(extension, MergeFile.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase))
                {
                    if (!group.MergeFiles.Any(m => m.Location == item.Location))
                    {
                        string targetPath = Path.Combine(MergeFile.MergeFilesDirectory, fileName);
                        if (!FileExists(targetPath))
                        {
                            foundNew = true;
                            Log.Add(Severity.Information, s_source, "Detected new merge file {0}", fileName);
                            group.MergeFiles.Add(item);
                        }
                        else
                        {
                            Log.Add(Severity.Information, s_source, "Detected existing merge file {0}", fileName);
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Error, s_source, "Detected unsupported file {0}", fileName);
                }
            }

            if (!foundNew)
            {
                Log.Add(Severity.Information, s_source, "No additional files found for device {0}", name);
            }

            return foundNew;
        }

        /// <summary>
        /// The release is identified by its Name; releases named after auxiliary devices always
        /// pass. Otherwise a release named after no known device never passes. With device versions
        /// [3, 4] and a release of major 5, it passes only when major versions are allowed; a major
        /// of 4 passes either way.
        /// </summary>
        internal bool DoesFirmwareReleasePassFilter(DeviceFirmwareRelease release)
        {
            bool passes = false;
            if (!m_deviceNameCache.AuxDeviceNames.Contains(release.Name))
            {
                if (m_deviceNameCache.DeviceVersions.TryGetValue(release.Name, out List<int> versions))
                {
                    if (AllowMajorVersions)
                    {
                        passes = versions.Any(v => release.Release.Major >= v);
                    }
                    else
                    {
                        passes = versions.Any(v => release.Release.Major == v);
                    }
                }
            }
            else
            {
                // We aren't concerned with aux releases
                passes = true;
            }

            return passes;
        }

        /// <summary>
        /// Returns false when an IO or access error occurs, so an unreadable target counts as
        /// missing and the item is offered again.
        /// </summary>
        private static bool FileExists(string targetPath)
        {
            bool exists = false;
            try
            {
                exists = File.Exists(targetPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return exists;
        }

        #endregion // Methods

        #region Event Handlers

        /// <summary>
        /// Re-filters whenever the device name cache changes.
        /// </summary>
        private void m_deviceNameCache_Updated(object sender, EventArgs e)
        {
            UpdateFiltering();
        }

        #endregion // Event Handlers

        /// <summary>
        /// Each group re-applies its own filtering.
        /// </summary>
        internal void UpdateFiltering()
        {
            foreach (DeviceUpdateGroup group in Updates)
            {
                group.UpdateFiltering();
            }
        }

        /// <summary>
        /// Clears the cached setting so the next filter pass reads the current setting value.
        /// </summary>
        internal void RefreshAllowMajorVersions()
        {
            m_allowMajorVersions = null;
            UpdateFiltering();
        }
    }
}

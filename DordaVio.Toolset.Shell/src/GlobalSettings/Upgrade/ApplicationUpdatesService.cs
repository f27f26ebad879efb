/*
 * Finds, downloads and launches installers for this application. CheckForUpdates starts a worker
 * thread that fetches the update list and then hands the result to the UI dispatcher. Download,
 * InstallNow and InstallOnClose start a download thread that reuses or fetches and extracts an
 * installer. It then stops there, waits for device activity to end and shuts the application down,
 * or leaves the installer to run on Dispose. Both threads share m_cancel: CleanUp sets it, joins
 * both threads and resets it, so each new operation first stops the previous one. The release list
 * and last check time are loaded from a binary file in the constructor and saved in Dispose.
 */
using Qualefen.Infrastructure.ApplicationUpdates;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    public sealed class ApplicationUpdatesService : UpdateService
    {
        /// <summary>
        /// DownloadOnly keeps the extracted installer in DownloadDirectory. InstallNow runs it as
        /// soon as it is ready. InstallOnClose leaves it in m_downloadedApplication, and Dispose
        /// then starts it.
        /// </summary>
        private enum DownloadMode
        {
            DownloadOnly,
            InstallNow,
            InstallOnClose
        }

        private readonly EthernetService m_ethernetService;
        private readonly DeviceUpdatesService m_deviceUpdates;
        private readonly Func<bool> m_closeAllOpenSetups;
        private readonly string m_persistenceFilePath;

        /// <summary>
        /// Release whose installer the parameterless InstallApplication will start. It is set only
        /// by the install modes, and cleared when the installer starts, when the update is
        /// cancelled, or when the list is cleared.
        /// </summary>
        private ApplicationRelease m_downloadedApplication;
        private bool m_blockingInstall;
        private ApplicationUpdateState m_state;
        private Thread m_checkThread;
        private Thread m_downloadThread;

        public ObservableCollection<ApplicationRelease> Updates { get; } = new ObservableCollection<ApplicationRelease>();

        /// <summary>
        /// Dispatcher of the thread that first touches this type. State notifications and all
        /// changes to Updates made by worker threads are posted to it.
        /// </summary>
        private static readonly Dispatcher s_dispatcher = Dispatcher.CurrentDispatcher;

        private static readonly PropertyChangedEventArgs s_blockingInstallChangedEventArgs = new PropertyChangedEventArgs(nameof(BlockingInstall));
        private static readonly PropertyChangedEventArgs s_stateChangedEventArgs = new PropertyChangedEventArgs(nameof(State));

        /// <summary>
        /// Manual reset, so once CleanUp sets it, every loop and download sees the cancel until
        /// CleanUp resets it.
        /// </summary>
        private readonly ManualResetEvent m_cancel = new ManualResetEvent(false);

        internal ApplicationUpdatesService(string persistenceFilePath, EthernetService ethernetService, DeviceUpdatesService deviceUpdates, Func<bool> closeAllOpenSetups)
            : base("ApplicationUpdatesService")
        {
            // A blank or whitespace path is reported as ArgumentNullException too.
            if (String.IsNullOrWhiteSpace(persistenceFilePath))
            {
                throw new ArgumentNullException(nameof(persistenceFilePath));
            }

            m_persistenceFilePath = persistenceFilePath;
            m_ethernetService = ethernetService;
            m_deviceUpdates = deviceUpdates;
            m_closeAllOpenSetups = closeAllOpenSetups;

            // Load runs first so LastCheckTime from the file decides whether a startup check is
            // needed.
            Load();

            if (Properties.Settings.Default.CheckForUpdatesOnStartup && Properties.Settings.Default.CheckForApplicationUpdates)
            {
                // Compares UTC calendar days, so there is at most one automatic check per UTC day.
                // For example, a last check at 23:50 UTC followed by a start at 00:10 UTC on the
                // next day triggers a check. CheckForUpdates empties the list just loaded.
                if (LastCheckTime.Date != DateTime.UtcNow.Date)
                {
                    CheckForUpdates();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Starts any installer left pending by InstallOnClose or InstallNow. CleanUp then
                // stops the threads but keeps Updates, so Save writes the list with its installer
                // paths.
                InstallApplication();
                CleanUp(clearUpdates: false);
                Save();
            }

            base.Dispose(disposing);
        }

        public ApplicationUpdateState State
        {
            get => m_state;
            // Clears LastError on every change, so code that reports an error must set State first
            // and LastError after it.
            private set
            {
                if (m_state != value)
                {
                    Log.Add(Severity.Trace, s_source, "State changed from {0} to {1}", m_state, value);
                    m_state = value;
                    LastError = null;
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            // Off the dispatcher thread the method posts itself and returns. When it runs there,
            // handlers read whatever State is current by then, and nothing is raised once the
            // service is disposed.
            if (s_dispatcher.CheckAccess())
            {
                if (IsDisposed == false)
                {
                    OnPropertyChanged(s_stateChangedEventArgs);
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                s_dispatcher.BeginInvoke((Action) OnStateChanged);
            }
        }

        public bool BlockingInstall
        {
            get => m_blockingInstall;
            private set
            {
                // Unlike State, this notifies on the calling thread; CleanUp and
                // DownloadApplication set it.
                if (value != m_blockingInstall)
                {
                    m_blockingInstall = value;
                    OnPropertyChanged(s_blockingInstallChangedEventArgs);
                }
            }
        }

        private void Load()
        {
            try
            {
                if (File.Exists(m_persistenceFilePath))
                {
                    using (FileStream fs = File.OpenRead(m_persistenceFilePath))
                    using (BinaryReader reader = new BinaryReader(fs, Encoding.Default, true))
                    {
                        // File layout: a format number, the last check time, a release count, then
                        // the fields of each release. Files of format 1 have no release note path.
                        // A format of zero or less, or above s_currentVersion, is skipped with the
                        // newer-version warning.
                        int version = reader.ReadInt32();
                        if (version > 0 && version <= s_currentVersion)
                        {
                            LastCheckTime = reader.ReadDateTime();

                            for (int i = reader.ReadInt32(), o = 0; o < i; ++o)
                            {
                                string name = reader.ReadString();
                                string location = reader.ReadString();
                                int major = reader.ReadInt32();
                                int minor = reader.ReadInt32();
                                int build = reader.ReadInt32();
                                int patch = reader.ReadInt32();
                                bool isBeta = reader.ReadBoolean();

                                string installerFilePath = reader.ReadString();
                                // A recorded installer that no longer exists is dropped, so the
                                // next download fetches it again instead of reusing a missing
                                // file.
                                if (String.IsNullOrEmpty(installerFilePath) == false && File.Exists(installerFilePath) == false)
                                {
                                    installerFilePath = null;
                                }

                                string releaseNoteFilePath = null;
                                if (version > 1)
                                {
                                    releaseNoteFilePath = reader.ReadString();
                                    if (String.IsNullOrEmpty(releaseNoteFilePath) == false && File.Exists(releaseNoteFilePath) == false)
                                    {
                                        releaseNoteFilePath = null;
                                    }
                                }

                                // Beta releases are read past but not added unless AllowBeta is
                                // set, keeping the stream position correct.
                                if (AllowBeta || isBeta == false)
                                {
                                    Updates.Add(new ApplicationRelease(name, new Release { Location = location, Major = major, Minor = minor, Build = build, Patch = patch })
                                    {
                                        InstallerFilePath = installerFilePath,
                                        ReleaseNotePath = releaseNoteFilePath
                                    });
                                }
                            }

                            Log.Add(Severity.Trace, s_source, "Loaded '{0}'", m_persistenceFilePath);
                        }
                        else
                        {
                            Log.Add(Severity.Warning, s_source, "'{0}' was saved in a newer version of software, unable to read", m_persistenceFilePath);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                Log.Add(Severity.Error, s_source, "Failed to open '{0}': {1}", m_persistenceFilePath, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Add(Severity.Error, s_source, "Failed to open '{0}': {1}", m_persistenceFilePath, e.Message);
            }

            // Runs even after a read error, so State always ends as Checked or Idle, depending
            // only on whether any release was loaded.
            State = Updates.Any() ? ApplicationUpdateState.Checked : ApplicationUpdateState.Idle;
        }

        private void Save()
        {
            try
            {
                // File.OpenWrite does not truncate an existing file, so bytes from a longer
                // earlier save would stay behind the new data.
                using (FileStream fs = File.OpenWrite(m_persistenceFilePath))
                using (BinaryWriter writer = new BinaryWriter(fs, Encoding.Default, true))
                {
                    writer.Write(s_currentVersion);

                    writer.Write(LastCheckTime);

                    writer.Write(Updates.Count);
                    foreach (ApplicationRelease release in Updates)
                    {
                        writer.Write(release.Name);
                        writer.Write(release.Release.Location);
                        writer.Write(release.Release.Major);
                        writer.Write(release.Release.Minor);
                        writer.Write(release.Release.Build);
                        writer.Write(release.Release.Patch);
                        writer.Write(release.Release.IsBeta);
                        // Null paths are written as empty strings; Load and the download code
                        // treat empty and null alike through IsNullOrEmpty.
                        writer.Write(release.InstallerFilePath ?? String.Empty);
                        writer.Write(release.ReleaseNotePath ?? String.Empty);
                    }

                    // Cuts the file at the end of what was just written, removing leftovers from a
                    // longer previous save.
                    fs.SetLength(fs.Position);
                }

                Log.Add(Severity.Trace, s_source, "Saved '{0}'", m_persistenceFilePath);
            }
            catch (IOException e)
            {
                Log.Add(Severity.Error, s_source, "Failed to save '{0}': {1}", m_persistenceFilePath, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Add(Severity.Error, s_source, "Failed to save '{0}': {1}", m_persistenceFilePath, e.Message);
            }
        }

        public void CheckForUpdates()
        {
            // Stops any running check or download and empties the list before the new check thread
            // starts.
            CleanUp(true);
            State = ApplicationUpdateState.Checking;
            m_checkThread = new Thread(CheckThreadProc) { Name = "ApplicationUpdatesService.CheckThreadProc" };
            m_checkThread.Start();
        }

        public void Download(ApplicationRelease release)
        {
            if (release == null)
            {
                throw new ArgumentNullException(nameof(release));
            }
            DownloadApplication(release, DownloadMode.DownloadOnly);
        }

        public void InstallNow(ApplicationRelease release)
        {
            if (release == null)
            {
                throw new ArgumentNullException(nameof(release));
            }
            DownloadApplication(release, DownloadMode.InstallNow);
        }

        public void InstallOnClose(ApplicationRelease release)
        {
            if (release == null)
            {
                throw new ArgumentNullException(nameof(release));
            }
            DownloadApplication(release, DownloadMode.InstallOnClose);
        }

        public void OpenReleaseNote(ApplicationRelease release)
        {
            if (release == null)
            {
                throw new ArgumentNullException(nameof(release));
            }
            OpenReleaseNoteFile(release.ReleaseNotePath);
        }

        /// <summary>
        /// Stops workers and forgets any pending install; the list itself is kept.
        /// </summary>
        public void CancelUpdate()
        {
            CleanUp(clearUpdates: false);
            m_downloadedApplication = null;
            State = Updates.Any() ? ApplicationUpdateState.Checked : ApplicationUpdateState.Idle;
        }

        /// <summary>
        /// Poll interval for waits on device activity and on the dispatcher during a shutdown
        /// request.
        /// </summary>
        private const int s_busyCheckDelayMs = 500;
        private const string s_updatesXml = "/Updates.xml";
        private const string s_source = nameof(ApplicationUpdatesService);
        private const string s_exeFileExtension = ".exe";
        /// <summary>
        /// Persistence format written by Save; format 2 added the release note path.
        /// </summary>
        private const int s_currentVersion = 2;


        private void CheckThreadProc()
        {
            string updatesXmlUri = $"{Properties.Settings.Default.UpdatesDownloadRoot}{s_toolsetBase}{UpdateSettings.Manufacturer}{s_updatesXml}";

            Updates updates = null;
            // With i running from 1 up to 3 there are at most three attempts, made back to back. A
            // set cancel stops further attempts, and updates stays null if none succeed.
            for (int i = 1, maxRetry = 4; i < maxRetry && m_cancel.WaitOne(0) == false; ++i)
            {
                Log.Add(Severity.Debug, s_source, "Checking for updates using {0}, attempt {1}...", updatesXmlUri, i);
                if (WebFile.TryDownloadXamlBlob(updatesXmlUri, out updates))
                {
                    break;
                }
            }

            // Posted with BeginInvoke rather than Invoke. CleanUp on the dispatcher joins this
            // thread, so Invoke would leave each thread waiting for the other.
            s_dispatcher.BeginInvoke((Action) (() =>
            {
                if (IsDisposed == false)
                {
                    // After a failed fetch the existing list is left alone; a successful fetch
                    // replaces it.
                    CleanUp(clearUpdates: updates != null);
                    if (updates != null)
                    {
                        // Only the entry whose name matches this application's full title,
                        // ignoring case, is used.
                        Qualefen.Infrastructure.ApplicationUpdates.Application latestApplication = updates.Applications.FirstOrDefault(a => a.Name.Equals(ApplicationDetails.FullApplicationTitle, StringComparison.OrdinalIgnoreCase));
                        if (latestApplication != null)
                        {
                            Log.Add(Severity.Debug, s_source, "Detected {0} updates", latestApplication.Releases.Count);

                            Updates.AddRange(latestApplication.Releases
                                                 .Where(release => AllowBeta || release.IsBeta == false)
                                                 .OrderByDescending(release => release.Major).ThenByDescending(release => release.Minor)
                                                 .ThenByDescending(release => release.Build).ThenByDescending(release => release.Patch)
                                                 .Select(release => new ApplicationRelease(latestApplication.Name, release)));
                        }
                        else
                        {
                            Log.Add(Severity.Debug, s_source, "No updates available");
                        }

                        // Set only after a successful fetch, so a failed startup check is tried
                        // again on the next start the same day.
                        LastCheckTime = DateTime.UtcNow;
                    }
                    else
                    {
                        Log.Add(Severity.Error, s_source, "Failed to check for updates");
                    }

                    State = Updates.Any() ? ApplicationUpdateState.Checked : ApplicationUpdateState.Idle;
                }
            }));
        }

        private void DownloadApplication(ApplicationRelease release, DownloadMode mode)
        {
            // Stops earlier work but keeps the list.
            CleanUp(clearUpdates: false);

            if (mode == DownloadMode.InstallNow && release.Release.Major == CurrentApplicationVersion.Major && release.Release.Minor == CurrentApplicationVersion.Minor)
            {
                BlockingInstall = true;
            }

            m_downloadThread = new Thread(() => DownloadThreadProc(release, mode)) { Name = "ApplicationUpdatesService.DownloadThreadProc" };
            m_downloadThread.Start();
            State = ApplicationUpdateState.StartingDownload;
        }

        private void DownloadThreadProc(ApplicationRelease application, DownloadMode mode)
        {
            // An installer recorded by an earlier download and still on disk is reused without
            // downloading again.
            if (String.IsNullOrEmpty(application.InstallerFilePath) == false && File.Exists(application.InstallerFilePath))
            {
                // We've already got a previously downloaded file, use that
            }
            else
            {
                m_downloadedApplication = null;
                application.InstallerFilePath = null;
                application.ReleaseNotePath = null;
                // The archive is saved under a random folder name in the temp directory, keeping
                // the file name from the release location.
                string tempDownloadFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), Path.GetFileName(application.Release.Location));

                if (DownloadApplication(application, tempDownloadFile, out string errorMessage))
                {
                    // DownloadOnly extracts to a folder in DownloadDirectory named after the
                    // archive without its extension. The install modes extract to a random temp
                    // folder.
                    string extractedInstallerDirectory = mode == DownloadMode.DownloadOnly
                                                             ? Path.Combine(DownloadDirectory, Path.GetFileNameWithoutExtension(application.Release.Location))
                                                             : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    // Extraction must yield a .exe installer, and it counts only if no cancel
                    // arrived meanwhile.
                    if (ExtractFile(tempDownloadFile, extractedInstallerDirectory, overwrite: true, requiredExtension: s_exeFileExtension, findReleaseNote: true, out string installerFilePath, out string releaseNoteFilePath, out errorMessage) && m_cancel.WaitOne(0) == false)
                    {
                        application.InstallerFilePath = installerFilePath;
                        application.ReleaseNotePath = releaseNoteFilePath;
                        State = ApplicationUpdateState.Downloaded;
                    }
                    else
                    {
                        // State is set before LastError because the State setter clears LastError.
                        // A cancelled download falls back to Checked without an error.
                        State = ApplicationUpdateState.Checked;

                        if (m_cancel.WaitOne(0) == false)
                        {
                            LastError = errorMessage;
                        }
                    }
                }
                else
                {
                    State = ApplicationUpdateState.Checked;

                    if (m_cancel.WaitOne(0) == false)
                    {
                        LastError = errorMessage;
                    }
                }
            }

            // Also reached with a reused installer. State then never became Downloaded, so the
            // release note opens only after a fresh download.
            if (application.InstallerFilePath != null)
            {
                if (mode != DownloadMode.DownloadOnly)
                {
                    if (mode == DownloadMode.InstallNow && State == ApplicationUpdateState.Downloaded)
                    {
                        OpenReleaseNoteFile(application.ReleaseNotePath);
                    }

                    m_downloadedApplication = application;
                    InstallApplication(application, mode);
                }
                else
                {
                    // A download-only run ends back at Checked with the installer path recorded on
                    // the release.
                    State = ApplicationUpdateState.Checked;
                }
            }
        }

        private bool DownloadApplication(ApplicationRelease application, string destinationFilePath, out string errorMessage)
        {
            bool returnValue = false;
            errorMessage = null;
            Log.Add(Severity.Debug, s_source, "Downloading {0} {1}...", application.Name, application.Version);

            // The URL is UpdatesDownloadRoot followed by the release location. m_cancel lets
            // CleanUp abort the transfer, and each progress report goes to OnDownloadProgress.
            if (WebFile.Download(Properties.Settings.Default.UpdatesDownloadRoot + application.Release.Location, destinationFilePath, false, m_cancel, OnDownloadProgress, out errorMessage))
            {
                returnValue = true;
            }

            return returnValue;
        }

        private void OnDownloadProgress(DownloadProgressChangedEventArgs e)
        {
            // The first report moves State to Downloading; later reports change nothing, since the
            // setter ignores equal values.
            State = ApplicationUpdateState.Downloading;
            Progress = e.ProgressPercentage;
        }

        private void InstallApplication(ApplicationRelease application, DownloadMode mode)
        {
            if (mode == DownloadMode.InstallNow)
            {
                // Same major and minor: the application must close for the installer to run, so
                // this waits for device work to end and then asks the dispatcher to close setups
                // and shut down.
                if (application.Release.Major == CurrentApplicationVersion.Major && application.Release.Minor == CurrentApplicationVersion.Minor)
                {
                    // If it's a minor version upgrade, wait for other actions to complete before shutting down
                    bool shuttingDown = false;
                    if (WaitForDeviceUpdatesToComplete() && WaitForDevicesToBeIdle())
                    {
                        DispatcherOperation operation = s_dispatcher.BeginInvoke(new Action(() =>
                        {
                            // If m_closeAllOpenSetups returns false, shuttingDown stays false and
                            // the update is cancelled below.
                            if ((IsDisposed == false) && m_closeAllOpenSetups())
                            {
                                State = ApplicationUpdateState.ReadyToInstall;
                                System.Windows.Application.Current.Shutdown();
                                shuttingDown = true;
                            }
                        }));

                        DispatcherOperationStatus status;
                        // Polls every 500 ms so a cancel can abort the dispatcher operation. Abort
                        // affects only an operation that is still pending; one already executing
                        // runs to completion.
                        while ((status = operation.Wait(TimeSpan.FromMilliseconds(s_busyCheckDelayMs))) == DispatcherOperationStatus.Pending || status == DispatcherOperationStatus.Executing)
                        {
                            if (m_cancel.WaitOne(0))
                            {
                                operation.Abort();
                            }
                        }
                    }

                    // Read only after the wait loop ends, so the dispatcher has finished with the
                    // operation or it was aborted.
                    if (shuttingDown == false)
                    {
                        // CancelUpdate is posted, not called, because its CleanUp joins this
                        // download thread.
                        s_dispatcher.BeginInvoke((Action) (() =>
                        {
                            if (IsDisposed == false)
                            {
                                CancelUpdate();
                            }
                        }));
                    }
                }
                else
                {
                    // If it's a major version upgrade, do the install straight away
                    InstallApplication();
                }
            }
            else
            {
                // InstallOnClose keeps m_downloadedApplication set, so Dispose starts the
                // installer. The posted CleanUp joins this thread and resets Progress and
                // BlockingInstall.
                State = ApplicationUpdateState.ReadyToInstall;
                s_dispatcher.BeginInvoke((Action) (() =>
                {
                    if (IsDisposed == false)
                    {
                        CleanUp(false);
                    }
                }));
            }
        }

        private bool WaitForDeviceUpdatesToComplete()
        {
            // Checks every 500 ms until device updates stop blocking or a cancel arrives; the
            // result is false only when cancelled.
            while (m_cancel.WaitOne(0) == false && DeviceUpdatesArePreventingShutdown())
            {
                // Device updates are in progress; wait for them to finish before installing the update
                State = ApplicationUpdateState.WaitingForDeviceUpdates;
                Thread.Sleep(s_busyCheckDelayMs);
            }

            return m_cancel.WaitOne(0) == false;
        }

        private bool DeviceUpdatesArePreventingShutdown()
        {
            // A state not listed here throws UnexpectedEnumValueException.
            switch (m_deviceUpdates.State)
            {
                case DeviceUpdateState.Idle:
                case DeviceUpdateState.Checked:
                case DeviceUpdateState.Installed:
                    return false;

                case DeviceUpdateState.PreparingForInstall:
                case DeviceUpdateState.InstallingDevice:
                    return true;

                default:
                    throw new UnexpectedEnumValueException($"{nameof(m_deviceUpdates)}.{nameof(m_deviceUpdates.State)}", (int) m_deviceUpdates.State, typeof(DeviceUpdateState));
            }
        }

        private bool WaitForDevicesToBeIdle()
        {
            // ToList copies both device collections first, so changes to them during the wait
            // cannot break the loop. Devices are waited on one at a time, and a device already
            // passed is not checked again.
            foreach (IEthernetDevice device in m_ethernetService.Devices.Concat<IEthernetDevice>(m_ethernetService.AuxiliaryDevices.Cast<IEthernetDevice>()).ToList())
            {
                while (m_cancel.WaitOne(0) == false && DeviceIsPreventingShutdown(device))
                {
                    State = ApplicationUpdateState.WaitingForDevicesToBecomeIdle;
                    Thread.Sleep(s_busyCheckDelayMs);
                }

                if (m_cancel.WaitOne(0))
                {
                    break;
                }
            }

            return m_cancel.WaitOne(0) == false;
        }

        private static bool DeviceIsPreventingShutdown(IEthernetDevice device)
        {
            // Only states that move data or firmware block shutdown; a state not listed here
            // throws.
            switch (device.State)
            {
                case DeviceStateType.Disconnected:
                case DeviceStateType.Initializing:
                case DeviceStateType.Idle:
                case DeviceStateType.CheckingDataSets:
                case DeviceStateType.Error:
                case DeviceStateType.NotSupported:
                case DeviceStateType.Unavailable:
                case DeviceStateType.Disposed:
                    return false;

                case DeviceStateType.Busy:
                case DeviceStateType.Sending:
                case DeviceStateType.SendingToAuxiliaries:
                case DeviceStateType.SendingUpdates:
                case DeviceStateType.Offloading:
                case DeviceStateType.UpdatingFirmware:
                    return true;

                default:
                    throw new UnexpectedEnumValueException($"{nameof(device)}.{nameof(device.State)}", (int) device.State, typeof(DeviceStateType));
            }
        }

        private void InstallApplication()
        {
            // Does nothing when no release is pending or its installer file is gone, so the call
            // from Dispose is harmless.
            if (m_downloadedApplication != null && String.IsNullOrEmpty(m_downloadedApplication.InstallerFilePath) == false && File.Exists(m_downloadedApplication.InstallerFilePath))
            {
                ApplicationRelease application = m_downloadedApplication;
                // Cleared before starting, so a later call, such as the one in Dispose, cannot
                // launch the same installer twice.
                m_downloadedApplication = null;
                State = ApplicationUpdateState.Installing;
                bool success = false;
                string errorMessage = null;
                try
                {
                    // A failure to start is caught as Win32Exception and turned into a message for
                    // LastError.
                    Process.Start(application.InstallerFilePath);
                    success = true;
                }
                catch (Win32Exception e)
                {
                    errorMessage = String.Format(CultureInfo.CurrentCulture, UpgradeResources.FailedToStartInstallerX, e.Message);
                    Log.Add(Severity.Error, s_source, errorMessage);
                }

                // List and state changes are posted to the dispatcher. A release is removed only
                // if its installer started, and after a failure it stays in the list with the
                // error set.
                s_dispatcher.BeginInvoke((Action) (() =>
                {
                    if (IsDisposed == false)
                    {
                        CleanUp(clearUpdates: false);
                        if (success)
                        {
                            Updates.Remove(application);
                        }

                        State = Updates.Any() ? ApplicationUpdateState.Checked : ApplicationUpdateState.Idle;
                        LastError = errorMessage;
                    }
                }));
            }
        }

        private void CleanUp(bool clearUpdates)
        {
            // Signals cancel so worker loops and downloads stop. The thread joins below wait for
            // them, so this must never run on the check or download thread.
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
                m_downloadedApplication = null;
            }

            BlockingInstall = false;

            Progress = 0;
            // Reset last, so the next operation does not start out already cancelled.
            m_cancel.Reset();
        }
    }
}

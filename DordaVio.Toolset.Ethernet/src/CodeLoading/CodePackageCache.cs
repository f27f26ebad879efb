/*
 * Keeps a folder of code package files, inside the folder Folders reports for application data, as
 * a cache, holds one summary record per file in memory, and answers which packages fit a device
 * and whether one would update its firmware. A low-priority background thread first fills the list
 * from a binary persistence file or by scanning the folder. After that it rescans whenever a
 * FileSystemWatcher reports a change, once the folder has been quiet for half a second. Callers
 * add a package by copying its file into the folder: the rescan, not the add call, puts it into
 * the list, drops older packages with the same title and deletes their files. All list access goes
 * through m_lock, while full packages opened for update checks sit in a static dictionary locked
 * on itself, and Dispose stops the thread before writing the list back to the persistence file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Qualefen.Chp.CodePackage;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Metadata;
using Version = System.Version;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    public class CodePackageCache : IDisposable
    {
        #region Fields

        /// <summary>
        /// Full packages opened by CodePackageHasUpdate, keyed by their summary record so each file
        /// is opened once. The field is static, so every cache instance shares it, and it is always
        /// locked on itself. An entry leaves when its record leaves the list, through Add or
        /// RemoveOldItems.
        /// </summary>
        private static readonly Dictionary<ICodePackageData, Qualefen.Chp.CodePackage.CodePackage> s_codePackagesLoadedForUpdateChecks =
            new Dictionary<ICodePackageData, Qualefen.Chp.CodePackage.CodePackage>();
        /// <summary>
        /// Static, so every instance watches and scans the same folder. s_storeName is a constant,
        /// which is why it already has its value when this initializer runs.
        /// </summary>
        private static readonly DirectoryInfo s_folderInfo =
            new DirectoryInfo(Path.Combine(Folders.GetFolderPath(Folders.SpecialFolder.ApplicationData), s_storeName));
        /// <summary>
        /// The quiet period the cache thread waits for after a change before it rescans.
        /// </summary>
        private static TimeSpan s_halfSecond = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// The running assembly's version; a package whose MinimumToolsetVersion is higher never
        /// counts as an update.
        /// </summary>
        private static readonly Version s_currentToolsetVersion = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Matches a run of digits followed by one to three dot-and-digits groups, so "Build 4.12.3
        /// final" yields "4.12.3" and a bare "7" does not match. Two to four parts is also the
        /// range System.Version accepts.
        /// </summary>
        private static readonly Regex s_defaultVersionPattern = new Regex(@"\d+(\.\d+){1,3}");
        /// <summary>
        /// The file pattern for the folder scan: an asterisk followed by the package file
        /// extension.
        /// </summary>
        private static readonly string s_searchPattern = '*' + CodePackage.FileExtensionWithPeriod;

        /// <summary>
        /// Set by every watcher event; because it resets itself, a burst of events wakes the cache
        /// thread only once.
        /// </summary>
        private AutoResetEvent m_cacheNeedsUpdating = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Dispose sets it, every later wait on it returns at once and the
        /// thread leaves both of its loops.
        /// </summary>
        private ManualResetEvent m_dieEvent = new ManualResetEvent(false);
        /// <summary>
        /// The binary file the list is saved to on Dispose and read from at start when it is newer
        /// than the folder.
        /// </summary>
        private readonly string m_persistenceFilePath;
        private readonly object m_lock = new object();
        /// <summary>
        /// Summary records of the packages in the folder; read and written only under m_lock.
        /// </summary>
        private readonly List<ICodePackageData> m_codePackages = new List<ICodePackageData>();
        private Thread m_cacheManagingThread;
        /// <summary>
        /// The dispatcher of the thread that built the cache. CacheUpdated and error message boxes
        /// are posted to it instead of running on the cache or watcher threads.
        /// </summary>
        private Dispatcher m_dispatcher;
        private bool m_isDisposed;
        private FileSystemWatcher m_fileSystemWatcher;
        #endregion
        #region CodePackageCache()

        /// <summary>
        /// Creates the folder if needed and starts the cache thread before the watcher, so the
        /// first load runs while the watcher starts reporting. CacheUpdated reaches handlers only
        /// if the dispatcher captured here processes its queue, so the constructor belongs on such
        /// a thread.
        /// </summary>
        public CodePackageCache(string persistenceFilePath)
        {
            // An empty path is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(persistenceFilePath))
            {
                throw new ArgumentNullException(nameof(persistenceFilePath));
            }

            m_persistenceFilePath = persistenceFilePath;

            if (!Directory.Exists(s_folderInfo.FullName))
            {
                Directory.CreateDirectory(s_folderInfo.FullName);
            }

            m_dispatcher = Dispatcher.CurrentDispatcher;

            // Lowest priority keeps folder scans and package parsing behind interactive work.
            m_cacheManagingThread = new Thread(CacheThreadProc)
            {
                Name = nameof(CodePackageCache),
                Priority = ThreadPriority.Lowest
            };
            m_cacheManagingThread.Start();

            // Changes in subfolders also wake the thread, although the scan reads only the files
            // directly in the folder.
            m_fileSystemWatcher = new FileSystemWatcher(s_folderInfo.FullName)
            {
                EnableRaisingEvents = true,
                IncludeSubdirectories = true
            };
            m_fileSystemWatcher.Changed += m_fileSystemWatcher_Changed;
            m_fileSystemWatcher.Created += m_fileSystemWatcher_Created;
            m_fileSystemWatcher.Deleted += m_fileSystemWatcher_Deleted;
            m_fileSystemWatcher.Renamed += m_fileSystemWatcher_Renamed;
        }
        #endregion
        #region public void Dispose()

        /// <summary>
        /// Disposes of all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region ~CodePackageCache()

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="CodePackageCache"/> is
        /// reclaimed by garbage collection.
        /// </summary>
        ~CodePackageCache()
        {
            // Nothing is released on this path, because Dispose(bool) does all of its work only
            // when disposing is true.
            Dispose(false);
        }
        #endregion
        #region protected virtual void Dispose(bool disposing)

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="CodePackageCache"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><em>true</em> to release both managed and unmanaged resources; <em>false</em> to release only unmanaged
        /// resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Order matters. Signal the thread, then join it so its last folder scan finishes,
            // then release the watcher and events, and only then write the list, so the file holds
            // the state after that last scan. Disposing the events before the join could end the
            // thread's wait with ObjectDisposedException. A second call finds these fields null
            // and only writes the file again.
            if (disposing)
            {
                if (m_dieEvent != null)
                {
                    m_dieEvent.Set();
                }
                if (m_cacheManagingThread != null)
                {
                    m_cacheManagingThread.Join();
                    m_cacheManagingThread = null;
                }
                if (m_fileSystemWatcher != null)
                {
                    m_fileSystemWatcher.Changed -= m_fileSystemWatcher_Changed;
                    m_fileSystemWatcher.Created -= m_fileSystemWatcher_Created;
                    m_fileSystemWatcher.Deleted -= m_fileSystemWatcher_Deleted;
                    m_fileSystemWatcher.Renamed -= m_fileSystemWatcher_Renamed;
                    m_fileSystemWatcher.Dispose();
                    m_fileSystemWatcher = null;
                }
                if (m_cacheNeedsUpdating != null)
                {
                    m_cacheNeedsUpdating.Dispose();
                    m_cacheNeedsUpdating = null;
                }
                if (m_dieEvent != null)
                {
                    m_dieEvent.Dispose();
                    m_dieEvent = null;
                }
                // The cache thread, the other writer of the list, has ended by this point.
                WriteCacheToDisk();

                // Set last; dispatcher callbacks that run after this point skip the event and the
                // message box.
                m_isDisposed = true;
            }
        }
        #endregion

        #region public static string StoreName
        /// <summary>
        /// The name of the cache folder inside the application data folder.
        /// </summary>
        public static string StoreName => s_storeName;
        #endregion
        #region public DateTime LastImportTime

        /// <summary>
        /// Gets the most recent time a code package file was added or changed or <see cref="DateTime.MinValue"/> if the
        /// cache is empty.
        /// </summary>
        public DateTime LastImportTime
        {
            get
            {
                lock (m_lock)
                {
                    // Any() guards Max, which throws on an empty sequence. With packages imported
                    // at 09:00 and 14:30, the result is 14:30.
                    return m_codePackages.Any() ? m_codePackages.Max(p => p.ImportTime) : DateTime.MinValue;
                }
            }
        }
        #endregion
        #region public bool ContainsFile(string fileName)

        /// <summary>
        /// Gets a value indicating whether or not a specified file exists in this cache.
        /// </summary>
        /// <param name="fileName">The code package file name.</param>
        /// <returns>True if the file exists in this cache, otherwise false.</returns>
        public bool ContainsFile(string fileName)
        {
            lock (m_lock)
            {
                // An ordinal, case-sensitive comparison with each record's FileName; stored copies
                // may carry a " (n)" suffix added by Add.
                return m_codePackages.Any(p => p.FileName == fileName);
            }
        }
        #endregion
        #region public event EventHandler CacheUpdated

        public event EventHandler CacheUpdated;

        /// <summary>
        /// Runs through the dispatcher, so m_isDisposed is read when the callback runs, not when
        /// the rescan queued it.
        /// </summary>
        private void OnCacheUpdated()
        {
            if (!m_isDisposed && CacheUpdated != null)
            {
                CacheUpdated(this, EventArgs.Empty);
            }
        }
        #endregion
        #region public bool TryAdd(string inputFilePath, out CodePackage codePackage, out string errorMessage)

        /// <summary>
        /// Tries to add a code package.
        /// </summary>
        /// <param name="inputFilePath">The path to the code package file to add.</param>
        /// <param name="codePackage">If successful, returns the loaded code package.</param>
        /// <param name="errorMessage">If not successful, returns an error message.</param>
        /// <returns>True if the code package was added successfully.</returns>
        public bool TryAdd(string inputFilePath, out Qualefen.Chp.CodePackage.CodePackage codePackage, out string errorMessage)
        {
            if (string.IsNullOrEmpty(inputFilePath))
            {
                throw new ArgumentNullException(nameof(inputFilePath));
            }

            // Loads the package only to read its title, then hands the path to Add, which copies
            // the file into the folder; the list itself changes later, when the cache thread sees
            // the copy.
            bool result = false;
            codePackage = null;
            errorMessage = null;

            try
            {
                // The stream is open only while the package is read. The loaded package is
                // returned through codePackage, and this method does not dispose it.
                using (Stream stream = File.Open(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Version formatVersion;
                    // Only a package that loads supplies the title Add needs; a false result
                    // becomes the not-supported message.
                    if (CodePackage.TryLoad(stream, out codePackage, out formatVersion))
                    {
                        // When Add fails, it shows its own message box and leaves errorMessage
                        // null, so a false return does not always come with a message.
                        result = Add(inputFilePath, codePackage.Properties.Title);
                    }
                    else
                    {
                        errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.CodePackageNotSupported,
                            Path.GetFileName(inputFilePath));

                        DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
                    }
                }
            }
            catch (IOException ex)
            {
                // Each caught failure is logged and returned through errorMessage with a false
                // result; exception types not caught here pass to the caller.
                errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.FailedToOpenCodePackage,
                    Path.GetFileName(inputFilePath), ex);

                DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (UnauthorizedAccessException ex)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.FailedToOpenCodePackage,
                    Path.GetFileName(inputFilePath), ex);

                DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (CodePackageException ex)
            {
                // Format errors, including an AggregateException from loading, use the
                // invalid-package message, which takes the file name in two places.
                errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.InvalidCodePackage,
                    Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);

                DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (FileFormatException ex)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.InvalidCodePackage,
                    Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);

                DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (AggregateException ex)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, Resources.InvalidCodePackage,
                    Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);

                DordaVio.Diagnostics.Log.Add(Severity.Error, s_source, errorMessage);
            }

            return result;
        }
        #endregion
        #region public bool Add(string inputFilePath, string title)

        /// <summary>
        /// Adds a code package given input data already read from a code package.
        /// </summary>
        /// <param name="inputFilePath">The input code package file.</param>
        /// <param name="title">The title of the package to add.</param>
        public bool Add(string inputFilePath, string title)
        {
            if (string.IsNullOrEmpty(inputFilePath))
            {
                throw new ArgumentNullException(nameof(inputFilePath));
            }

            if (string.IsNullOrEmpty(title))
            {
                throw new ArgumentNullException(nameof(title));
            }

            // A package with the same title is replaced: its record, its entry in the update-check
            // dictionary and its file all go before the new file is copied in.
            lock (m_lock)
            {
                ICodePackageData existingPackageWithSameTitle =
                    m_codePackages.FirstOrDefault(c => c.Title == title);

                if (existingPackageWithSameTitle != null)
                {
                    m_codePackages.Remove(existingPackageWithSameTitle);
                    lock (s_codePackagesLoadedForUpdateChecks)
                    {
                        s_codePackagesLoadedForUpdateChecks.Remove(existingPackageWithSameTitle);
                    }
                    DordaVio.FileExtensions.TryDelete(existingPackageWithSameTitle.FilePath);
                }
            }

            bool result = false;

            // The copy keeps the input's base name, and a counter is added while that name is
            // taken. With Pump and Pump (1) already present, both with the package extension, the
            // file becomes Pump (2) with that extension.
            string storageFilePath =
                Path.Combine(s_folderInfo.FullName, Path.GetFileNameWithoutExtension(inputFilePath));

            string filePath = storageFilePath + CodePackage.FileExtensionWithPeriod;

            int duplicate = 0;
            while (File.Exists(filePath))
            {
                duplicate++;

                filePath = string.Format(CultureInfo.CurrentCulture, "{0} ({1}){2}", storageFilePath, duplicate,
                    CodePackage.FileExtensionWithPeriod);
            }

            try
            {
                // File.Copy does not overwrite; the loop above chose a free name. The list is not
                // touched here: the watcher reports the new file and the cache thread adds it on
                // its next scan.
                File.Copy(inputFilePath, filePath);
                result = true;
            }
            catch (IOException ex)
            {
                // Add then returns false; the error is logged and shown to the user instead of
                // being returned.
                ShowErrorMessage(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                ShowErrorMessage(ex);
            }

            return result;
        }
        #endregion
        #region private void ShowErrorMessage(SystemException ex)

        /// <summary>
        /// This is used to handle writing and reading exceptions.
        /// </summary>
        /// <param name="ex">The exception.</param>
        private void ShowErrorMessage(SystemException ex)
        {
            // Logs at once on the calling thread.
            Log.Add(Severity.Error, s_source, "Failed to add code package to cache: {0}", ex);
            // The message box is posted to the cache's dispatcher because the main window belongs
            // to that thread. The check inside skips the box if the cache was disposed before the
            // callback ran.
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!m_isDisposed)
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, Resources.FailedToAddCodePackage,
                        Resources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }));
        }
        #endregion

        #region CodePackages

        /// <summary>
        /// Gets all code packages compatible with the specified ethernet device.
        /// </summary>
        /// <param name="device">The device to get the compatible code packages for.</param>
        /// <returns>The code packages.</returns>
        public IEnumerable<ICodePackageData> GetCompatibleCodePackages(IFirmwareUpdateableDevice device)
        {
            // Returns a new list filled under m_lock, so callers can enumerate it while the cache
            // thread rebuilds m_codePackages. The device's own IsFirmwarePackageCompatible decides
            // each entry. A device that is neither EthernetDevice nor AuxiliaryEthernetDevice gets
            // an empty list.
            List<ICodePackageData> compatibleCodePackages = new List<ICodePackageData>();

            EthernetDevice ethernetDevice = device as EthernetDevice;
            if (ethernetDevice != null)
            {
                lock (m_lock)
                {
                    foreach (ICodePackageData codePackageData in m_codePackages)
                    {
                        if (ethernetDevice.IsFirmwarePackageCompatible(codePackageData))
                        {
                            compatibleCodePackages.Add(codePackageData);
                        }
                    }
                }
                // Returning here means an EthernetDevice is not tested again as an auxiliary
                // device.
                return compatibleCodePackages;
            }
            AuxiliaryEthernetDevice auxDevice = device as AuxiliaryEthernetDevice;
            if (auxDevice != null)
            {
                lock (m_lock)
                {
                    foreach (ICodePackageData codePackageData in m_codePackages)
                    {
                        if (auxDevice.IsFirmwarePackageCompatible(codePackageData))
                        {
                            compatibleCodePackages.Add(codePackageData);
                        }
                    }
                }
            }
            return compatibleCodePackages;
        }

        /// <summary>
        /// Indicates whether there is a firmware update available for the specified device.
        /// </summary>
        /// <param name="device">The device to perform the check for.</param>
        /// <param name="threshold">Only code package files added after this date are considered for checking.</param>
        /// <returns><em>True</em> if there is an update available; otherwise <em>false</em>.</returns>
        public bool IsFirmwareUpdateAvailable(IFirmwareUpdateableDevice device, DateTime threshold)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            bool updateIsAvailable = false;
            // Null when the device is neither IDevice nor IAuxiliaryDevice.
            IBaseDeviceKey deviceKey = GetDeviceKey(device);

            // m_lock can be taken again by the same thread, so GetCompatibleCodePackages can lock
            // it inside. Holding it here also covers the lazy filter below, which reads each
            // record's dismissal list.
            lock (m_lock)
            {
                // Skips packages dismissed for this device or imported at or before threshold, and
                // tries those with the highest metadata version first. The first package that both
                // updates the device and matches it ends the search.
                IOrderedEnumerable<ICodePackageData> compatibleCodePackages =
                    GetCompatibleCodePackages(device)
                        .Where(p => !p.DismissedDevicesForFirmwareUpdates.Contains(deviceKey) && p.ImportTime > threshold)
                        .OrderByDescending(p => p.MetadataVersion);

                // Only an EthernetDevice can produce true. For any other device the compatible
                // packages are filtered but never checked, and the result is false.
                EthernetDevice ethernetDevice = device as EthernetDevice;
                if (ethernetDevice != null)
                {
                    foreach (ICodePackageData codePackageData in compatibleCodePackages)
                    {
                        if (CodePackageHasUpdate(codePackageData, device))
                        {
                            // Besides a version update, the package's metadata key must agree with
                            // the device key on auto-coding and on project name. The
                            // null-conditional access makes a missing metadata key or auto-coding
                            // key read as null in these comparisons.
                            if ((ethernetDevice.Key.IsAutoCoding == codePackageData.MetadataKey?.IsAutoCoding) &&
                                (codePackageData.MetadataKey?.AutoCodingKey?.ProjectName ==
                                 ethernetDevice.Key.ProjectName))
                            {
                                updateIsAvailable = true;
                                break;
                            }
                        }
                    }
                }
            }
            return updateIsAvailable;
        }

        /// <summary>
        /// Dismisses any code packages with firmware updates for the specified device.
        /// </summary>
        /// <param name="device">The device to dismiss the code packages for.</param>
        public void DismissFirmwareUpdatesForDevice(IFirmwareUpdateableDevice device)
        {
            IBaseDeviceKey deviceKey = GetDeviceKey(device);

            // Adds the device key to every compatible package that would update it, with no
            // import-time threshold, so IsFirmwareUpdateAvailable skips those packages for this
            // device later. Packages that would not update it stay undismissed.
            lock (m_lock)
            {
                foreach (ICodePackageData codePackageData in GetCompatibleCodePackages(device)
                    .Where(p => CodePackageHasUpdate(p, device)))
                {
                    codePackageData.DismissedDevicesForFirmwareUpdates.Add(deviceKey);
                }
            }
        }

        /// <summary>
        /// Gets the base device key
        /// </summary>
        /// <param name="device">The device to extract the device key from</param>
        /// <returns>The device key of the device</returns>
        private static IBaseDeviceKey GetDeviceKey(IFirmwareUpdateableDevice device)
        {
            IBaseDeviceKey deviceKey = null;

            // Tries IDevice first, then IAuxiliaryDevice; anything else yields null.
            IDevice ethernetDevice = device as IDevice;
            if (ethernetDevice != null)
            {
                deviceKey = ethernetDevice.Key;
            }
            else
            {
                IAuxiliaryDevice auxDevice = device as IAuxiliaryDevice;
                if (auxDevice != null)
                {
                    deviceKey = auxDevice.Key;
                }
            }
            return deviceKey;
        }

        /// <summary>
        /// Determines if the code package has an update to the specified device.
        /// </summary>
        /// <param name="codePackageData">The code package.</param>
        /// <param name="device">The device.</param>
        /// <returns>True if the code package has an update, otherwise false.</returns>
        private static bool CodePackageHasUpdate(ICodePackageData codePackageData, IFirmwareUpdateableDevice device)
        {
            Qualefen.Chp.CodePackage.CodePackage codePackage = null;

            bool isLoaded;
            lock (s_codePackagesLoadedForUpdateChecks)
            {
                // Reuses the package opened by an earlier check, so the file is opened only once
                // per record unless opening throws.
                isLoaded = s_codePackagesLoadedForUpdateChecks.TryGetValue(codePackageData, out codePackage);
            }
            if (!isLoaded)
            {
                try
                {
                    using (Stream stream = File.Open(codePackageData.FilePath, FileMode.Open, FileAccess.Read,
                        FileShare.Read))
                    {
                        Version formatVersion;
                        // Whatever TryLoad gives back is stored, even on a false result, so a
                        // package that fails to load is not opened again for this record. A thrown
                        // exception stores nothing, so that file is tried again on the next check.
                        CodePackage.TryLoad(stream, out codePackage, out formatVersion);

                        lock (s_codePackagesLoadedForUpdateChecks)
                        {
                            s_codePackagesLoadedForUpdateChecks[codePackageData] = codePackage;
                        }
                    }
                }
                catch (IOException ex)
                {
                    // Failures are only logged; with no package loaded, the method returns false.
                    Log.Add(Severity.Error, s_source,
                        "Failed to determine whether updates are available for device: {0}", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Add(Severity.Error, s_source,
                        "Failed to determine whether updates are available for device: {0}", ex);
                }
                catch (CodePackageException ex)
                {
                    Log.Add(Severity.Error, s_source,
                        "Failed to determine whether updates are available for device: {0}", ex);
                }
                catch (FileFormatException ex)
                {
                    Log.Add(Severity.Error, s_source,
                        "Failed to determine whether updates are available for device: {0}", ex);
                }
                catch (AggregateException ex)
                {
                    Log.Add(Severity.Error, s_source,
                        "Failed to determine whether updates are available for device: {0}", ex);
                }
            }

            bool updateIsAvailable = false;

            // The running assembly must be at least the package's MinimumToolsetVersion: a package
            // that needs 3.2 is skipped under 3.1.9.
            if ((codePackage != null) && (s_currentToolsetVersion >= codePackage.Properties.MinimumToolsetVersion))
            {
                bool prerequisitesAreMet = true;

                // The prerequisite names a device component. The prerequisite counts as met if the
                // device has no such component, or if that component has neither a version nor a
                // description. A version is preferred over a description when both exist.
                if (codePackage.Prerequisite != null)
                {
                    // SingleOrDefault throws InvalidOperationException if two device components
                    // share this name.
                    IDeviceComponent prereqComponent = device.Components.SingleOrDefault(d => d.Name == codePackage.Prerequisite.CodeFileName);

                    if (prereqComponent != null)
                    {
                        if (prereqComponent.Version != null)
                        {
                            prerequisitesAreMet = codePackage.VersionMeetsPrerequisites(prereqComponent.Version);
                        }
                        else if (prereqComponent.VersionDescription != null)
                        {
                            prerequisitesAreMet = codePackage.VersionMeetsPrerequisites(prereqComponent.VersionDescription);
                        }
                    }
                }

                if (prerequisitesAreMet)
                {
                    // The package is an update if any of its code files is one; the loop stops at
                    // the first that is.
                    foreach (CodeFile codeFile in codePackage.Manifest.CodeFiles)
                    {
                        updateIsAvailable = CheckCodeFileComponents(device, codeFile);
                        if (updateIsAvailable)
                        {
                            break;
                        }
                    }
                }
            }

            return updateIsAvailable;
        }

        /// <summary>
        /// Checks if the file has an update.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="codeFile">The code file.</param>
        /// <returns>True if the file has an update, otherwise false.</returns>
        private static bool CheckCodeFileComponents(IFirmwareUpdateableDevice device, CodeFile codeFile)
        {
            bool hasUpdate = false;
            // hasMainVersion decides whether, at the end, the file's own version is compared with
            // a device component named after the file's DisplayName.
            bool hasMainVersion = codeFile.Version != null;

            if (codeFile.Components != null)
            {
                Qualefen.Chp.CodePackage.Version codeComponentVersion = null;
                foreach (Component component in codeFile.Components.Content)
                {
                    // A component without its own version is checked against the file version
                    // instead, and this turns off the final file-level check. Example: a file at
                    // 2.1 with component A at 3.0 and component B unversioned checks A against 3.0
                    // and B against 2.1, and never checks DisplayName. If the file has no version
                    // either, that component is not checked.
                    if (component.Version != null)
                    {
                        codeComponentVersion = component.Version;
                    }
                    else
                    {
                        codeComponentVersion = codeFile.Version;
                        hasMainVersion = false;
                    }

                    if (codeComponentVersion != null)
                    {
                        // Each check overwrites hasUpdate and the loop stops on the first true, so
                        // the result is true as soon as any component is behind.
                        hasUpdate = CheckForComponentUpdate(device, component.Name, GetCodeComponentVersion(codeComponentVersion));
                    }

                    if (hasUpdate)
                    {
                        break;
                    }
                }
            }

            // With no components, or with every component versioned, the file itself is compared
            // under its DisplayName.
            if (!hasUpdate && hasMainVersion)
            {
                hasUpdate = CheckForComponentUpdate(device, codeFile.DisplayName,
                    GetCodeComponentVersion(codeFile.Version));
            }
            return hasUpdate;
        }

        /// <summary>
        /// Gets the version of the specified code package component file/version.
        /// </summary>
        /// <param name="codeVersion">The code version.</param>
        /// <returns>The version of the specified code package component file.</returns>
        private static Version GetCodeComponentVersion(Qualefen.Chp.CodePackage.Version codeVersion)
        {
            string versionString = null;

            //If the code file has a version in its file name or description, use it to determine the code file version.
            if (codeVersion != null)
            {
                // Precedence is an explicit Number, then the package's own MatchPattern applied to
                // Description, then the default pattern applied to DisplayDescription. Only the
                // first match is used.
                if (!string.IsNullOrEmpty(codeVersion.Number))
                {
                    versionString = codeVersion.Number;
                }
                else
                {
                    Regex versionPattern;
                    string pattern;

                    if (!string.IsNullOrEmpty(codeVersion.MatchPattern))
                    {
                        // A new Regex is built from the package's pattern on every call.
                        versionPattern = new Regex(codeVersion.MatchPattern);
                        pattern = codeVersion.Description;
                    }
                    else
                    {
                        versionPattern = s_defaultVersionPattern;
                        pattern = codeVersion.DisplayDescription;
                    }

                    Match match = versionPattern.Match(pattern);
                    if (match.Success)
                    {
                        versionString = match.Value;
                    }
                }
            }

            Version codeComponentVersion = null;
            // TryParse leaves null for a null string or for text it cannot parse, such as a
            // one-part Number like "2". That component is then not checked.
            Version.TryParse(versionString, out codeComponentVersion);
            return codeComponentVersion;
        }

        /// <summary>
        /// Indicates whether an update is available for a component with a specified name and version.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="componentName">The version metadata component name.</param>
        /// <param name="codeVersion">The code version to check against.</param>
        /// <returns>True if an update is available, otherwise false.</returns>
        private static bool CheckForComponentUpdate(IFirmwareUpdateableDevice device, string componentName,
            Version codeVersion)
        {
            bool updateAvailable = false;
            if (codeVersion != null)
            {
                Version deviceComponentVersion = GetDeviceComponentVersion(device, componentName);
                // An update needs both versions, with the device version strictly lower.
                // System.Version compares each part as a number, so 1.9 is below 1.10. A device at
                // 4.12 also counts as below a package at 4.12.0, because a missing part sorts
                // before zero.
                updateAvailable = deviceComponentVersion != null && deviceComponentVersion < codeVersion;
            }
            return updateAvailable;
        }

        /// <summary>
        /// Gets the version of the specified device component.
        /// </summary>
        /// <param name="device">The device who's version/description is being checked.</param>
        /// <param name="componentName">The component to get the version of.</param>
        /// <returns>The version of the specified device component.</returns>
        private static Version GetDeviceComponentVersion(IFirmwareUpdateableDevice device, string componentName)
        {
            Version deviceVersion = null;

            // Component names must be unique on the device, because SingleOrDefault throws if two
            // match. When no component matches, the result is null and CheckForComponentUpdate
            // reports no update.
            IDeviceComponent deviceComponent =
                device.Components.SingleOrDefault(d => d.Name == componentName);

            if (deviceComponent != null)
            {
                if (deviceComponent.Version != null)
                {
                    deviceVersion = deviceComponent.Version;
                }
                else if (!string.IsNullOrEmpty(deviceComponent.VersionDescription))
                {
                    // Without a version, the first run matched by the default pattern is used:
                    // "v2.4.1 (beta)" gives 2.4.1, and a description with no such run yields null.
                    Match match = s_defaultVersionPattern.Match(deviceComponent.VersionDescription);
                    if (match.Success)
                    {
                        deviceVersion = new Version(match.Value);
                    }
                }
            }
            return deviceVersion;
        }

        #endregion

        #region private void CacheThreadProc()

        /// <summary>
        /// The caching thread procedure.
        /// </summary>
        private void CacheThreadProc()
        {
            bool loadSuccessful = false;
            // The persistence file is trusted only when it was written after the folder last
            // changed. Otherwise, or when the file is missing, empty, unreadable or in a newer
            // format, the folder is scanned instead. Records read before a read failure stay in
            // the list, and the scan then checks them by path.
            if (File.Exists(m_persistenceFilePath))
            {
                DateTime persistentFileLastChanged = File.GetLastWriteTimeUtc(m_persistenceFilePath);
                DateTime cacheFolderLastChanged = s_folderInfo.LastWriteTimeUtc;

                if (persistentFileLastChanged > cacheFolderLastChanged)
                {
                    loadSuccessful = LoadCacheFile();
                }
            }
            if (!loadSuccessful)
            {
                LoadCacheFromFolder();
            }

            // WaitAny returns the lowest index among signalled handles, so a set die event wins
            // over a pending change.
            WaitHandle[] waitHandles = { m_dieEvent, m_cacheNeedsUpdating };

            // Index 1 means a change and index 0 ends the loop. Each wake-up rescans once the
            // inner wait times out or the die event is set.
            while (WaitHandle.WaitAny(waitHandles) == 1)
            {
                // Wait until the folder has stopped changing for half a second.
                while (WaitHandle.WaitAny(waitHandles, s_halfSecond) == 1)
                {
                }

                LoadCacheFromFolder();
            }

            // A change that the stop beat (a package that Add copied just before Dispose) is in
            // the list that Dispose saves too, as the next start trusts that file over the folder.
            LoadCacheFromFolder();
        }
        #endregion

        #region private void m_fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)

        private void m_fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Runs on the watcher's thread and only signals the cache thread, which does the scan.
            // The Created, Deleted and Renamed handlers below do the same.
            m_cacheNeedsUpdating.Set();
        }
        #endregion
        #region private void m_fileSystemWatcher_Created(object sender, FileSystemEventArgs e)

        private void m_fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            m_cacheNeedsUpdating.Set();
        }
        #endregion
        #region private void m_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)

        private void m_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            m_cacheNeedsUpdating.Set();
        }
        #endregion
        #region private void m_fileSystemWatcher_Renamed(object sender, FileSystemEventArgs e)

        private void m_fileSystemWatcher_Renamed(object sender, FileSystemEventArgs e)
        {
            m_cacheNeedsUpdating.Set();
        }
        #endregion

        #region private bool LoadCacheFile()

        private bool LoadCacheFile()
        {
            bool result = false;

            // Runs under m_lock, so callers that ask for packages during startup wait until the
            // file has been read.
            lock (m_lock)
            {
                try
                {
                    using (Stream stream = File.Open(m_persistenceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // An empty file yields false, which leads to a folder scan.
                        if (stream.Length > 0)
                        {
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                // The layout matches what WriteCacheToDisk writes: an Int32 format
                                // version, an Int32 record count, then each record as
                                // CodePackageData reads it. A version above s_persistenceVersion
                                // is not read, and the method returns false.
                                int version = reader.ReadInt32();
                                if (version <= s_persistenceVersion)
                                {
                                    int count = reader.ReadInt32();

                                    for (int i = 0; i < count; i++)
                                    {
                                        CodePackageData codePackageData = new CodePackageData(reader);
                                        m_codePackages.Add(codePackageData);
                                    }

                                    result = true;
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return result;
        }
        #endregion
        #region private void LoadCacheFromFolder()

        private void LoadCacheFromFolder()
        {
            // Holds m_lock for the whole scan, including the parsing of each new or changed file,
            // so readers of the list wait for it to finish.
            lock (m_lock)
            {
                List<string> foundFiles = new List<string>();

                List<ICodePackageData> packagesToRemove = new List<ICodePackageData>();
                List<string> filesToDelete = new List<string>();

                bool shouldUpdate = false;

                // Only files directly in the folder that match the package extension are read.
                FileInfo[] fileInfos = s_folderInfo.GetFiles(s_searchPattern);

                foreach (FileInfo fileInfo in fileInfos)
                {
                    foundFiles.Add(fileInfo.FullName);
                    bool needToLoadFileToPopulateCache = false;

                    DateTime lastSavedTime = fileInfo.LastWriteTimeUtc;

                    ICodePackageData alreadyCachedPackage =
                        m_codePackages.FirstOrDefault(c => c.FilePath == fileInfo.FullName);

                    // A record whose file was rewritten since it was read is queued for removal,
                    // and its file is read again. An unchanged record is kept without opening its
                    // file.
                    if (alreadyCachedPackage != null)
                    {
                        if (lastSavedTime > alreadyCachedPackage.FileLastModifiedTime)
                        {
                            packagesToRemove.Add(alreadyCachedPackage);
                            needToLoadFileToPopulateCache = true;
                        }
                    }
                    else
                    {
                        needToLoadFileToPopulateCache = true;
                    }

                    if (needToLoadFileToPopulateCache)
                    {
                        try
                        {
                            using (Stream stream = fileInfo.OpenRead())
                            {
                                Qualefen.Chp.CodePackage.CodePackage codePackage;
                                Version formatVersion;
                                // A file that fails to load, or that throws one of the caught
                                // exceptions, adds no record and is not logged; any stale record
                                // for it was already queued for removal above.
                                if (CodePackage.TryLoad(stream, out codePackage, out formatVersion))
                                {
                                    // The package is disposed as soon as its summary has been
                                    // taken; update checks open the file again on their own.
                                    using (codePackage)
                                    {
                                        ICodePackageProperties properties = codePackage.Properties;

                                        List<string> auxiliaryDevices = new List<string>();

                                        if (codePackage.Manifest != null)
                                        {
                                            // Collects the distinct, non-empty auxiliary device
                                            // names listed by the package's code files.
                                            auxiliaryDevices = codePackage.Manifest.CodeFiles
                                                .Select(c => c.AncillaryDevice)
                                                .Where(c => !string.IsNullOrEmpty(c))
                                                .Distinct()
                                                .ToList();
                                        }

                                        MetadataKey metadataKey = null;
                                        // A metadata key needs both a name and a version;
                                        // otherwise the record has none.
                                        if (properties.MetadataName != null && properties.MetadataVersion != null)
                                        {
                                            metadataKey = new MetadataKey(properties.MetadataName,
                                                properties.MetadataVersion);
                                        }

                                        // The record keeps the write time seen in this scan, and
                                        // later scans compare against it to detect changes.
                                        ICodePackageData codePackageData = new CodePackageData(properties.Title,
                                            fileInfo.FullName, properties.MinimumToolsetVersion, metadataKey,
                                            lastSavedTime, new Collection<string>(auxiliaryDevices));

                                        // True when the record was added. A file that loses to a
                                        // newer package with the same title is queued for deletion
                                        // instead.
                                        shouldUpdate |= AddOrUpdatePackage(packagesToRemove, filesToDelete,
                                            codePackageData);
                                    }
                                }
                            }
                        }
                        catch (CodePackageException)
                        {
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch (AggregateException)
                        {
                        }
                    }
                }

                // Records whose files are no longer in the folder are also queued for removal;
                // this is how deletions and renames reach the list.
                packagesToRemove.AddRange(m_codePackages.Where(c => !foundFiles.Contains(c.FilePath)));

                shouldUpdate |= RemoveOldItems(packagesToRemove, filesToDelete);

                // CacheUpdated is posted only when the list or the folder changed, and handlers
                // run on the dispatcher after this lock is released.
                if (shouldUpdate)
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnCacheUpdated));
                }
            }
        }
        #endregion
        #region private bool AddOrUpdatePackage(List<ICodePackageData> packagesToRemove, List<string> filesToDelete, ICodePackageData newCodePackageData)

        /// <summary>
        /// This adds a code package to the cache if there isn't a duplicate existing in the cache. If there is a duplicate, it will be replaced.
        /// </summary>
        /// <param name="packagesToRemove">The list of packages being scheduled for removal.</param>
        /// <param name="filesToDelete">The list of files being scheduled for deletion.</param>
        /// <param name="newCodePackageData">The package that is going to be added to the cache.</param>
        /// <returns>True if the codepackage was added or an older existing codepackage replaced.</returns>
        private bool AddOrUpdatePackage(List<ICodePackageData> packagesToRemove, List<string> filesToDelete, ICodePackageData newCodePackageData)
        {
            bool result = false;

            // Compares with the newest record that has the same title. Records already queued for
            // removal are still in the list here, such as the old record of a file that was just
            // rewritten.
            List<ICodePackageData> packagesWithTheSameName =
                m_codePackages.Where(c => c.Title == newCodePackageData.Title)
                    .OrderByDescending(c => c.FileLastModifiedTime)
                    .ToList();

            if (packagesWithTheSameName.Any())
            {
                ICodePackageData mostRecentExistingVersion = packagesWithTheSameName.First();
                // Newer wins: every older record with the same title is queued for removal and its
                // file for deletion. Example: if file A with title T was cached with a 10:00 write
                // time and file B with title T, written at 11:00, appears, A's record and file go.
                if (newCodePackageData.FileLastModifiedTime > mostRecentExistingVersion.FileLastModifiedTime)
                {
                    // Records already queued are skipped. Without this, a rewritten file's own old
                    // record, which shares its path, would send that path to be deleted.
                    foreach (ICodePackageData oldVersions in packagesWithTheSameName.Where(c =>
                        !packagesToRemove.Contains(c)))
                    {
                        packagesToRemove.Add(oldVersions);
                        filesToDelete.Add(oldVersions.FilePath);
                    }
                    result = true;
                }
                else
                {
                    // An equal or older file loses: it is deleted from disk and gets no record, so
                    // equal write times keep the existing package.
                    filesToDelete.Add(newCodePackageData.FilePath);
                }
            }
            else
            {
                result = true;
            }

            if (result)
            {
                m_codePackages.Add(newCodePackageData);
            }

            return result;
        }
        #endregion
        #region private bool RemoveOldItems(List<ICodePackageData> packagesToRemove, List<string> filesToDelete)

        /// <summary>
        /// This is called after AddOrUpdate has decided whether or not a package should be removed, or if the filesToDelete list contains an item that is not in the cache.
        /// </summary>
        /// <param name="packagesToRemove">The packages to remove from the cache.</param>
        /// <param name="filesToDelete">The files to delete from the file system.</param>
        /// <returns>True if the file is deleted, otherwise false.</returns>
        private bool RemoveOldItems(IEnumerable<ICodePackageData> packagesToRemove, IEnumerable<string> filesToDelete)
        {
            bool changedPersistedData = false;

            foreach (ICodePackageData oldPackage in packagesToRemove)
            {
                // Drops each record together with its loaded package for update checks; a record
                // already missing from the list does not count as a change.
                changedPersistedData |= m_codePackages.Remove(oldPackage);
                lock (s_codePackagesLoadedForUpdateChecks)
                {
                    s_codePackagesLoadedForUpdateChecks.Remove(oldPackage);
                }
            }

            foreach (string fileName in filesToDelete)
            {
                // A file counts as a change only when TryDelete reports success.
                if (DordaVio.FileExtensions.TryDelete(fileName))
                {
                    changedPersistedData = true;
                }
            }
            return changedPersistedData;
        }
        #endregion

        #region private void WriteCacheToDisk()
        private void WriteCacheToDisk()
        {
            try
            {
                // File.Create truncates any earlier file, and the layout matches what
                // LoadCacheFile reads. Write failures are ignored.
                using (Stream stream = File.Create(m_persistenceFilePath))
                {
                    // leaveOpen is true, so the outer using closes the stream after the writer has
                    // flushed.
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        writer.Write(s_persistenceVersion);
                        writer.Write(m_codePackages.Count);
                        foreach (ICodePackageData codePackage in m_codePackages)
                        {
                            codePackage.Serialize(writer);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// The format version written first in the persistence file; LoadCacheFile accepts files at
        /// or below it.
        /// </summary>
        private const int s_persistenceVersion = 1;
        /// <summary>
        /// The source name used for log entries.
        /// </summary>
        private const string s_source = "Code Package Cache";
        private const string s_storeName = "Code Packages";

        #endregion
    }
}

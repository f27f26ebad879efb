using Qualefen.Chp.CodePackage;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.Diagnostics;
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
using Version = System.Version;

namespace DordaVio.CalTool.EthernetCodeLoader.CodePackage
{
   /// <summary>
   /// Keeps an index of the code package files in the store folder, mirrored to a persistence file.
   /// A low-priority background thread rebuilds it whenever the folder watcher reports a change.
   /// Readers and the rebuild share m_lock, and listeners are told of changes on the dispatcher of
   /// the thread that created the cache.
   /// </summary>
   internal class CodePackageCache : IDisposable
   {
      /// <summary>Initializes a new instance of the <see cref="CodePackageCache"/> class.</summary>
      /// <param name="persistenceFilePath">The persistence file path.</param>
      public CodePackageCache(string persistenceFilePath)
      {
         if (string.IsNullOrEmpty(persistenceFilePath))
         {
            throw new ArgumentNullException(nameof(persistenceFilePath));
         }

         m_persistenceFilePath = persistenceFilePath;

         // The folder must exist before the watcher is created below, because FileSystemWatcher
         // throws for a missing directory.
         if (!Directory.Exists(s_folderInfo.FullName))
         {
            Directory.CreateDirectory(s_folderInfo.FullName);
         }

         // Captured here so that later notifications and message boxes run on the creating (UI)
         // thread and not on the cache thread or the watcher threads.
         m_dispatcher = Dispatcher.CurrentDispatcher;

         // The thread starts before the watcher exists, so its first load covers the folder as it
         // is now. Any change made after that sets m_cacheNeedsUpdating and causes a reload.
         m_cacheManagingThread = new Thread(CacheThreadProc)
         {
            Name = "CodePackageCache",
            Priority = ThreadPriority.Lowest
         };

         m_cacheManagingThread.Start();

         // Watches every file and subfolder, not only package files. Any event simply requests a
         // full rescan, and the rescan only looks at package files in the top folder.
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

      /// <summary>Releases unmanaged and - optionally - managed resources.</summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>Finalizes this instance (called prior to garbage collection by the CLR).</summary>
      ~CodePackageCache()
      {
         Dispose(false);
      }

      /// <summary>Releases unmanaged and - optionally - managed resources.</summary>
      /// <param name="disposing">
      /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
      /// resources.
      /// </param>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (m_fileSystemWatcher != null)
            {
               m_fileSystemWatcher.Changed -= m_fileSystemWatcher_Changed;
               m_fileSystemWatcher.Created -= m_fileSystemWatcher_Created;
               m_fileSystemWatcher.Deleted -= m_fileSystemWatcher_Deleted;
               m_fileSystemWatcher.Renamed -= m_fileSystemWatcher_Renamed;
               m_fileSystemWatcher = null;
            }

            // Signalling the die event ends the wait loop in CacheThreadProc, so the Join below
            // can return. Without it Join would block forever.
            if (m_dieEvent != null)
            {
               m_dieEvent.Set();
            }

            if (m_cacheManagingThread != null)
            {
               // The thread must finish before the events it waits on are disposed, or WaitAny
               // would fail on a disposed handle.
               m_cacheManagingThread.Join();
               m_cacheManagingThread = null;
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

            // The index is written after the thread has stopped, so no rescan can change
            // m_codePackages while it is being serialized. The finalizer path skips this.
            WriteCacheToDisk();

            m_isDisposed = true;
         }
      }

      /// <summary>Gets the name of the store.</summary>
      public static string StoreName
      {
         get { return s_storeName; }
      }

      /// <summary>Gets the last import time.</summary>
      public DateTime LastImportTime
      {
         get
         {
            // Returns MinValue for an empty cache because Max throws on an empty sequence.
            if (!m_codePackages.Any())
            {
               return DateTime.MinValue;
            }

            return m_codePackages.Max(p => p.ImportTime);
         }
      }

      /// <summary>Checks if a code package with the given file name is already in the cache.</summary>
      /// <param name="fileName">The filename.</param>
      public bool ContainsFile(string fileName)
      {
         lock (m_lock)
         {
            return m_codePackages.Any(p => p.FileName == fileName);
         }
      }

      /// <summary>
      ///    Attempts to add the src file to the cache. The filename of the specified src file need not be the name of the
      ///    code file.
      /// </summary>
      /// <param name="inputFilePath">The input file path.</param>
      /// <param name="codePackage">
      ///    If successful, returns the opened code package <see cref="codePackage" />, otherwise the return value is
      ///    <c>null</c>. Note that the caller is responsible for closing this file once they are done with it.
      /// </param>
      /// <param name="errorMessage">The error message if the add fails and there is information available.</param>
      /// <returns>
      ///    <c>true</c> if adding to cache is successful, otherwise <c>false</c> if there was some issue adding the code
      ///    package (duplicate filename, corrupt file, etc.).
      /// </returns>
      /// <exception cref="System.ArgumentNullException">inputFilePath</exception>
      public bool TryAdd(string inputFilePath, out Qualefen.Chp.CodePackage.CodePackage codePackage, out string errorMessage)
      {
         if (string.IsNullOrEmpty(inputFilePath))
         {
            throw new ArgumentNullException(nameof(inputFilePath));
         }

         bool result = false;
         codePackage = null;
         errorMessage = null;

         Version toolsetVersion;

         try
         {
            using (Stream stream = File.Open(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
               // Only packages at or above s_minimumCompatibleVersion load. Any other package is
               // reported as not supported rather than thrown as an error.
               if (Qualefen.Chp.CodePackage.CodePackage.TryLoad(stream, s_minimumCompatibleVersion, out codePackage, out toolsetVersion))
               {
                  // Only the file is copied into the store here. The index entry itself is built
                  // later by the cache thread, when the watcher reports the new file.
                  result = Add(inputFilePath, codePackage.Properties.Title);
               }
               else
               {
                  errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CodePackageNotSupported, Path.GetFileName(inputFilePath));
                  Log.Add(Severity.Error, s_source, errorMessage);
               }
            }
         }
         catch (IOException ex)
         {
            errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.FailedToOpenCodePackage, Path.GetFileName(inputFilePath), ex);
            Log.Add(Severity.Error, s_source, errorMessage);
         }
         catch (UnauthorizedAccessException ex)
         {
            errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.FailedToOpenCodePackage, Path.GetFileName(inputFilePath), ex);
            Log.Add(Severity.Error, s_source, errorMessage);
         }
         catch (CodePackageException ex)
         {
            errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InvalidCodePackage, Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);
            Log.Add(Severity.Error, s_source, errorMessage);
         }
         catch (FileFormatException ex)
         {
            errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InvalidCodePackage, Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);
            Log.Add(Severity.Error, s_source, errorMessage);
         }
         catch (AggregateException ex)
         {
            errorMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InvalidCodePackage, Path.GetFileName(inputFilePath), Path.GetFileName(inputFilePath), ex);
            Log.Add(Severity.Error, s_source, errorMessage);
         }

         return result;
      }

      /// <summary>
      ///    Attempts to add the src file to the cache. The filename of the specified src file need not be the name of the
      ///    code file.
      /// </summary>
      /// <param name="inputFilePath">The input file path.</param>
      /// <param name="title">The title of the code package.</param>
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

         // Importing a package whose title is already cached replaces it. The old entry and its
         // file are removed before the copy.
         lock (m_lock)
         {
            CodePackageData existingCodePackage = m_codePackages.FirstOrDefault(c => c.Title == title);
            if (existingCodePackage != null)
            {
               m_codePackages.Remove(existingCodePackage);
               FileExtensions.TryDelete(existingCodePackage.FilePath);
            }
         }

         bool success = false;

         // The store file is named after the input file, not after the package title. Name clashes
         // get a counter, e.g. "Foo.ext", then "Foo (1).ext", then "Foo (2).ext".
         string prefix = Path.Combine(s_folderInfo.FullName, Path.GetFileNameWithoutExtension(inputFilePath));
         string destinationFilePath = prefix + Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod;

         int i = 0;

         while (File.Exists(destinationFilePath))
         {
            i++;
            destinationFilePath = string.Format(CultureInfo.CurrentCulture, "{0} ({1}){2}", prefix, i, Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod);
         }

         try
         {
            File.Copy(inputFilePath, destinationFilePath);
            success = true;
         }
         catch (IOException ex)
         {
            ShowErrorMessage(ex);
         }
         catch (UnauthorizedAccessException ex)
         {
            ShowErrorMessage(ex);
         }

         return success;
      }

      /// <summary>Occurs when [cache updated].</summary>
      public event EventHandler CacheUpdated;

      /// <summary>Called when [cache updated] to notify listeners that the cache has changed.</summary>
      private void OnCacheUpdated()
      {
         // Notifications are queued through the dispatcher and can arrive after Dispose. They are
         // dropped once the cache is disposed.
         if (m_isDisposed)
         {
            return;
         }

         if (CacheUpdated != null)
         {
            CacheUpdated(this, EventArgs.Empty);
         }
      }
      
      /// <summary>Shows the error message to the user.</summary>
      /// <param name="ex">The exception.</param>
      private void ShowErrorMessage(SystemException ex)
      {
         Log.Add(Severity.Error, s_source, "Failed to add code package to cache: {0}", ex);
         // May be called off the UI thread, so the message box is marshalled to the captured
         // dispatcher.
         m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
         {
            if (m_isDisposed)
            {
               return;
            }
            MessageBox.Show(
                    Application.Current.MainWindow,
                    Properties.Resources.FailedToAddCodePackage,
                    Properties.Resources.Title_Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
         }));
      }
      
      /// <summary>Returns a list of ICodePackageData objects that are compatible with the given device.</summary>
      /// <param name="device">The device.</param>
      public IEnumerable<ICodePackageData> GetCompatibleCodePackages(EthernetDevice device)
      {
         List<ICodePackageData> compatibleCodePackages = new List<ICodePackageData>();

         if (device != null)
         {
            lock (m_lock)
            {
               foreach (ICodePackageData codePackage in m_codePackages)
               {
                  // Compatibility is decided entirely by the device. The check runs under the lock
                  // so that a rescan cannot change the list during enumeration.
                  if (device.IsFirmwarePackageCompatible(codePackage))
                  {
                     compatibleCodePackages.Add(codePackage);
                  }
               }
            }
         }

         return compatibleCodePackages;
      }

      /// <summary>Gets the device key.</summary>
      /// <param name="device">The device.</param>
      private static Qualefen.Chp.Communication.IDeviceInfo GetDeviceKey(EthernetDevice device) => device.DeviceInfo;

      /// <summary>Checks the code file components.</summary>
      /// <param name="components">The components.</param>
      /// <param name="codeFile">The code file.</param>
      private static bool CheckCodeFileComponents(ReadOnlyCollection<Qualefen.Chp.Communication.Connectivity.IFirmwareUpdateDeviceComponent> components, CodeFile codeFile)
      {
         bool displayVersionNeedsUpdate = false;
         bool hasDisplayVersion = codeFile.Version != null;

         if (codeFile.Components != null)
         {
            Qualefen.Chp.CodePackage.Version version = null;

            foreach (Component component in codeFile.Components.Content)
            {
               if (component.Version != null)
               {
                  version = component.Version;
               }
               else
               {
                  version = codeFile.Version;
                  hasDisplayVersion = false;
               }

               if (version != null)
               {
                  displayVersionNeedsUpdate = CheckForComponentUpdate(components, component.Name, GetCodeComponentVersion(version));
               }

               if (displayVersionNeedsUpdate)
               {
                   break;
               }
            }
         }

         if (!displayVersionNeedsUpdate && hasDisplayVersion)
         {
            displayVersionNeedsUpdate = CheckForComponentUpdate(components, codeFile.DisplayName, GetCodeComponentVersion(codeFile.Version));
         }

         return displayVersionNeedsUpdate;
      }

      /// <summary>Gets the component version from the package.</summary>
      /// <param name="codeVersion">Version of the code.</param>
      private static Version GetCodeComponentVersion(Qualefen.Chp.CodePackage.Version codeVersion)
      {
         string versionText = null;

         if (codeVersion != null)
         {
            if (!string.IsNullOrEmpty(codeVersion.Number))
            {
               versionText = codeVersion.Number;
            }
            else
            {
               Regex pattern;
               string versionSource;

               if (!string.IsNullOrEmpty(codeVersion.MatchPattern))
               {
                  pattern = new Regex(codeVersion.MatchPattern);
                  versionSource = codeVersion.Description;
               }
               else
               {
                  pattern = s_defaultVersionPattern;
                  versionSource = codeVersion.DisplayDescription;
               }

               Match match = pattern.Match(versionSource);

               if (match.Success)
               {

                  versionText = match.Value;
               }
            }
         }

         Version result = null;
         Version.TryParse(versionText, out result);

         return result;
      }

      /// <summary>Checks for component update.</summary>
      /// <param name="components">The components.</param>
      /// <param name="componentName">Name of the component.</param>
      /// <param name="codeVersion">The code version.</param>
      private static bool CheckForComponentUpdate(ReadOnlyCollection<Qualefen.Chp.Communication.Connectivity.IFirmwareUpdateDeviceComponent> components, string componentName, Version codeVersion)
      {
         bool needsUpdate = false;

         if (codeVersion != null)
         {
            Version deviceVersion = GetDeviceComponentVersion(components, componentName);
            // A missing device version also counts as up to date.
            needsUpdate = deviceVersion != null && deviceVersion < codeVersion;   // equal versions may happen in test scenarios -> have to be considered as up-to-date
         }

         return needsUpdate;
      }

      /// <summary>Gets the component version from the device.</summary>
      /// <param name="components">The components.</param>
      /// <param name="componentName">Name of the component.</param>
      private static Version GetDeviceComponentVersion(ReadOnlyCollection<Qualefen.Chp.Communication.Connectivity.IFirmwareUpdateDeviceComponent> components, string componentName)
      {
         Version displayVersion = null;

         // SingleOrDefault throws if the device reports two components with the same name.
         Qualefen.Chp.Communication.Connectivity.IFirmwareUpdateDeviceComponent displayComponent = components.SingleOrDefault(d => d.Name == componentName);

         if (displayComponent != null)
         {
            if (displayComponent.Version != null)
            {
               displayVersion = displayComponent.Version;
            }
            else if (!string.IsNullOrEmpty(displayComponent.VersionDescription))
            {
               Match match = s_defaultVersionPattern.Match(displayComponent.VersionDescription);

               if (match.Success)
               {
                  // The pattern allows 2 to 4 numeric parts, e.g. "v1.2.3 beta" gives 1.2.3. This
                  // always satisfies the Version constructor unless a part overflows int.
                  displayVersion = new Version(match.Value);
               }
            }
         }

         return displayVersion;
      }

      /// <summary>The cache managing thread procedure.</summary>
      private void CacheThreadProc()
      {
         bool loadedCache = false;

         // The saved index is trusted only if it was written after the folder last changed.
         // Otherwise the folder is rescanned from scratch.
         if (File.Exists(m_persistenceFilePath))
         {
            DateTime persistenceTime = File.GetLastWriteTimeUtc(m_persistenceFilePath);
            DateTime folderTime = s_folderInfo.LastWriteTimeUtc;

            if (persistenceTime > folderTime)
            {
               loadedCache = LoadCacheFile();
            }
         }

         if (!loadedCache)
         {
            LoadCacheFromFolder();
         }

         WaitHandle[] waitHandles = { m_dieEvent, m_cacheNeedsUpdating, };

         // Index 0 is the die event and index 1 is the update request. The loop exits on die.
         while (WaitHandle.WaitAny(waitHandles) == 1)
         {
            // handle multiple file system events
            while (WaitHandle.WaitAny(waitHandles, s_halfSecond) == 1)
            {
               // waiting for file system changed again
            }

            LoadCacheFromFolder();
         }
      }

      /// <summary>Handles the Changed event of the m_fileSystemWatcher control.</summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
      private void m_fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
      {
         m_cacheNeedsUpdating.Set();
      }

      /// <summary>Handles the Created event of the m_fileSystemWatcher control.</summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
      private void m_fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
      {
         m_cacheNeedsUpdating.Set();
      }

      /// <summary>Handles the Deleted event of the m_fileSystemWatcher control.</summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
      private void m_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
      {
         m_cacheNeedsUpdating.Set();
      }

      /// <summary>Handles the Renamed event of the m_fileSystemWatcher control.</summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="FileSystemEventArgs" /> instance containing the event data.</param>
      private void m_fileSystemWatcher_Renamed(object sender, FileSystemEventArgs e)
      {
         m_cacheNeedsUpdating.Set();
      }

      /// <summary>Loads the cache file (if it exists).</summary>
      private bool LoadCacheFile()
      {
         bool loadedCache = false;

         lock (m_lock)
         {
            try
            {
               using (Stream stream = File.Open(m_persistenceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
               {
                  if (stream.Length > 0)
                  {
                     using (BinaryReader reader = new BinaryReader(stream))
                     {
                        // check the persistence version
                        int version = reader.ReadInt32();

                        // Older or equal index formats are read; a newer format is ignored and the
                        // folder is rescanned instead. A truncated file throws
                        // EndOfStreamException, which is an IOException, so it also falls back to
                        // a rescan. Any entries already added stay in the list.
                        if (version <= s_persistenceVersion)
                        {
                           int codePackagesCount = reader.ReadInt32();

                           // read in each code package
                           for (int i = 0; i < codePackagesCount; i++)
                           {
                              CodePackageData data = new CodePackageData(reader);
                              m_codePackages.Add(data);
                           }

                           loadedCache = true;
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

         return loadedCache;
      }

      /// <summary>Loads the cache from the folder.</summary>
      private void LoadCacheFromFolder()
      {
         lock (m_lock)
         {
            List<string> foundFiles = new List<string>();
            List<CodePackageData> packageToRemove = new List<CodePackageData>();
            List<string> filesToDelete = new List<string>();
            bool changed = false;

            // look at all the code packages in that are already cached or need to be cached
            foreach (FileInfo fileInfo in s_folderInfo.GetFiles(s_searchPattern))
            {
               foundFiles.Add(fileInfo.FullName);

               bool createPackageData = false;
               var fileLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

               // Entries are matched by full path. A file that is unchanged since it was indexed
               // is not reopened.
               CodePackageData codePackageData = m_codePackages.FirstOrDefault(c => c.FilePath == fileInfo.FullName);
               if (codePackageData != null)
               {
                  if (fileLastWriteTimeUtc > codePackageData.FileLastModifiedTime)
                  {
                     // code package already in cache, but program file date is newer => need to update
                     packageToRemove.Add(codePackageData);
                     createPackageData = true;
                  }
               }
               else 
               {
                  // code package not in cache => need to add to cache
                  createPackageData = true;
               }

               if (createPackageData)
               {
                  try
                  {
                     using (Stream stream = fileInfo.OpenRead())
                     {
                        Qualefen.Chp.CodePackage.CodePackage codePackage;
                        Version toolsetVersion;

                        if (Qualefen.Chp.CodePackage.CodePackage.TryLoad(stream, s_minimumCompatibleVersion, out codePackage, out toolsetVersion))
                        {
                           try
                           {
                              ICodePackageProperties properties = codePackage.Properties;

                              List<string> auxiliaryDevices = new List<string>();
                              if (codePackage.Manifest != null)
                              {
                                 auxiliaryDevices = codePackage.Manifest.CodeFiles.Select(c => c.AncillaryDevice).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
                              }

                              var newCodePackage = new CodePackageData(
                                 properties.Title,
                                 fileInfo.FullName, 
                                 properties.MinimumToolsetVersion, 
                                 properties.MetadataName, 
                                 properties.MetadataVersion, 
                                 fileLastWriteTimeUtc, 
                                 new Collection<string>(auxiliaryDevices));

                              // Outdated entries are only collected during the loop. They are
                              // removed after it, so m_codePackages is not modified by anything
                              // other than these additions while the folder is scanned.
                              changed |= AddOrUpdatePackage(packageToRemove, filesToDelete, newCodePackage);
                           }
                           finally
                           {
                              codePackage.Dispose();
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

            // Entries whose files are no longer in the folder are dropped as well.
            packageToRemove.AddRange(m_codePackages.Where(c => !foundFiles.Contains(c.FilePath)));
            changed |= RemoveOldItems(packageToRemove, filesToDelete);

            if (changed)
            {
               // Posted to the UI thread; the handler checks m_isDisposed again there.
               m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)OnCacheUpdated);
            }
         }
      }

      /// <summary>Adds (or updates) the new package in the cached list.</summary>
      /// <param name="packagesToRemove">The list of items to remove from the cache.</param>
      /// <param name="filesToDelete">The list of files to delete from disk.</param>
      /// <param name="newCodePackageData">The new code package data.</param>
      private bool AddOrUpdatePackage(List<CodePackageData> packagesToRemove, List<string> filesToDelete, CodePackageData newCodePackageData)
      {
         // Keeps one package per title, namely the one with the newest file time. If the new file
         // is newer, all older files with that title are marked for deletion. Otherwise the new
         // file itself is deleted and not added. Deleting a file triggers another watcher event
         // and rescan.
         bool listChanged = false;

         List<CodePackageData> existingPackages = m_codePackages.Where(c => c.Title == newCodePackageData.Title).OrderByDescending(c => c.FileLastModifiedTime).ToList();
         if (existingPackages.Any())
         {
            CodePackageData existingPackage = existingPackages.First();
            if (newCodePackageData.FileLastModifiedTime > existingPackage.FileLastModifiedTime)
            {
               foreach (CodePackageData package in existingPackages.Where(c => !packagesToRemove.Contains(c)))
               {
                  packagesToRemove.Add(package);
                  filesToDelete.Add(package.FilePath);
               }

               listChanged = true;
            }
            else
            {
               filesToDelete.Add(newCodePackageData.FilePath);
            }
         }
         else
         {
            listChanged = true;
         }

         if (listChanged)
         {
            m_codePackages.Add(newCodePackageData);
         }

         return listChanged;
      }

      /// <summary>Removes the old items.</summary>
      /// <param name="packagesToRemove">The packages to remove.</param>
      /// <param name="filesToDelete">The files to delete.</param>
      private bool RemoveOldItems(IEnumerable<CodePackageData> packagesToRemove, IEnumerable<string> filesToDelete)
      {
         bool listChanged = false;

         foreach (CodePackageData package in packagesToRemove)
         {
            listChanged |= m_codePackages.Remove(package);
         }

         foreach (string filePath in filesToDelete)
         {
            // A successful delete counts as a change even if the list itself was not changed.
            if (FileExtensions.TryDelete(filePath))
            {
               listChanged = true;
            }
         }

         return listChanged;
      }

      /// <summary>Writes the cache to disk.</summary>
      private void WriteCacheToDisk()
      {
         try
         {
            // File.Create truncates first, so a failure partway through leaves a short file.
            // LoadCacheFile treats that as unreadable and falls back to a folder scan.
            using (Stream stream = File.Create(m_persistenceFilePath))
            {
               using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
               {
                  writer.Write(s_persistenceVersion);
                  writer.Write(m_codePackages.Count);

                  foreach (CodePackageData data in m_codePackages)
                  {
                     data.Serialize(writer);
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

      #region Members

      /// <summary>
      /// Initialized from s_storeName, which is a const and therefore available even though it is
      /// declared further down.
      /// </summary>
      private static DirectoryInfo s_folderInfo = new DirectoryInfo(Path.Combine(Folders.GetFolderPath(Folders.SpecialFolder.ApplicationData), s_storeName));

      private static TimeSpan s_halfSecond = TimeSpan.FromSeconds(0.5);

      private static readonly Version s_minimumCompatibleVersion = new Version(11, 0);
      private static readonly Version s_currentToolsetVersion = Assembly.GetExecutingAssembly().GetName().Version;

      private static readonly Regex s_defaultVersionPattern = new Regex(@"\d+(\.\d+){1,3}");

      private static readonly string s_searchPattern = "*" + Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod;

      private readonly string m_persistenceFilePath;
      private readonly List<CodePackageData> m_codePackages = new List<CodePackageData>();

      private AutoResetEvent m_cacheNeedsUpdating = new AutoResetEvent(false);

      private Thread m_cacheManagingThread;
      private ManualResetEvent m_dieEvent = new ManualResetEvent(false);
      private object m_lock = new object();
      private Dispatcher m_dispatcher;
      private FileSystemWatcher m_fileSystemWatcher;
      private bool m_isDisposed = false;

      private const int s_persistenceVersion = 1;

      private const string s_source = "Code Package Cache";
      private const string s_storeName = "Code Packages";

      #endregion Members
   }
}

namespace Qualefen.Chp.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DordaVio;
    using DordaVio.Diagnostics;
    using Properties;


    /// <summary>
    /// Caches the compatibility between firmware names and version, and device names and version.
    /// </summary>
    /// <remarks>Implements a file watcher to detect changes made to the file, and react accordingly.</remarks>
    public class FirmwareCompatibilityCache : IFirmwareCompatibilityCache, IDisposable
    {
        /// <summary>
        /// One map entry: the metafile name a firmware is compatible with, and the lowest device
        /// version accepted for it.
        /// </summary>
        private class FirmwareCompatibility
        {
            /// <summary>
            /// Entries created from a name alone start at this maximum, so no ordinary device
            /// version meets it until Add lowers it.
            /// </summary>
            private static readonly Version s_defaultCompatibilityVersion = new Version(int.MaxValue, int.MaxValue);

            /// <summary>
            /// Initializes a new instance of the <see cref="FirmwareCompatibility"/> class.
            /// </summary>
            /// <param name="name">The METAFILE_NAME attribute to which the firmware is compatible.</param>
            public FirmwareCompatibility(string name)
            {
                Name = name;
                MinimumCompatibleVersion = s_defaultCompatibilityVersion;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="FirmwareCompatibility"/> class
            /// from a <see cref="BinaryReader"/>.
            /// </summary>
            /// <param name="reader">The reader to read from.</param>
            public FirmwareCompatibility(BinaryReader reader)
            {
                Name = reader.ReadString();
                int major = reader.ReadInt32();
                int minor = reader.ReadInt32();
                // Only major and minor are stored. A version 1.2.3 is written as 1 and 2 and read
                // back as 1.2.
                MinimumCompatibleVersion = new Version(major, minor);
            }

            /// <summary>
            /// Writes this object to a <see cref="BinaryWriter"/>.
            /// </summary>
            /// <param name="writer">The writer.</param>
            public void Write(BinaryWriter writer)
            {
                // The field order must match the reading constructor: name, major, minor.
                writer.Write(Name);
                writer.Write(MinimumCompatibleVersion.Major);
                writer.Write(MinimumCompatibleVersion.Minor);
            }


            /// <summary>
            /// Gets the name.
            /// </summary>
            public string Name { get; }

            /// <summary>
            /// Gets or sets the minimum compatible version.
            /// </summary>
            public Version MinimumCompatibleVersion { get; set; }


            /// <summary>
            /// Returns a <see cref="System.String"/> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String"/> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                // Entries still at the default minimum print only the name. Others print, for
                // example, "ICD 1.2". Version == compares by value.
                return (MinimumCompatibleVersion == s_defaultCompatibilityVersion)
                    ? Name
                    : string.Format(CultureInfo.InvariantCulture, "{0} {1}", Name, MinimumCompatibleVersion.ToString(2));
            }
        }


        #region Fields

        private bool m_isCacheModified;
        /// <summary>
        /// Keyed by firmware name and compared ordinally, so case matters.
        /// </summary>
        private readonly IDictionary<string, FirmwareCompatibility> m_compatibility = new Dictionary<string, FirmwareCompatibility>(StringComparer.Ordinal);

        private readonly object m_syncRoot = new object();

        private readonly string m_persistenceFilePath;

        private System.IO.FileSystemWatcher m_fileWatcher;

        /// <summary>
        /// Files written with a lower version are ignored on load so that the cache is rebuilt. A
        /// file with a higher version is not read either.
        /// </summary>
        private const int s_persistenceVersion = 3;
        private const string s_logSource = "FirmwareCompatibilityCache";
        private const string s_icd = "ICD";
        private const string s_icdMk2 = "ICD_MK2";
        private const string s_icdLite = "ICD-Lite";
        private const string s_icdLiteMk2 = "ICD-Lite_MK2";
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareCompatibilityCache"/> class.
        /// </summary>
        /// <param name="persistenceFilePath">The persistence file path.</param>
        public FirmwareCompatibilityCache(string persistenceFilePath)
            : this(persistenceFilePath, () => { } /*Dummy action*/)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareCompatibilityCache"/> class.
        /// </summary>
        /// <param name="persistenceFilePath">The persistence file path.</param>
        /// <param name="cacheResetOnStartUp">The action to exectute whenever the cache is corrupted at start up.</param>
        public FirmwareCompatibilityCache(string persistenceFilePath, Action cacheResetOnStartUp)
        {
            if (string.IsNullOrEmpty(persistenceFilePath))
            {
                throw new ArgumentNullException("persistenceFilePath");
            }

            m_persistenceFilePath = persistenceFilePath;

            // Defaults go in first, so entries loaded from the file can overwrite them by key.
            AddDefaultsToCache();

            // LoadCacheFromDisk also returns false for a missing, empty, zero-count or
            // other-version file, so these cases too clear the cache and run the callback.
            if (!this.LoadCacheFromDisk())
            {   // the cache is corrupted
                this.ClearCache();
                cacheResetOnStartUp();
            }

            // setup file watcher to detect changes made to the file
            m_fileWatcher = new System.IO.FileSystemWatcher(Path.GetDirectoryName(persistenceFilePath),
                                                            Path.GetFileName(persistenceFilePath));
            // The watcher covers only the persistence file in its own directory. Each change
            // reloads it through m_fileWatcher_Changed.
            m_fileWatcher.EnableRaisingEvents = true;
            m_fileWatcher.IncludeSubdirectories = false;
            m_fileWatcher.Changed += m_fileWatcher_Changed;
        }

        /// <summary>
        /// Finalization.
        /// </summary>
        ~FirmwareCompatibilityCache()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clean up resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implements the clean up.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> the instance is being disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            // All work happens only when disposing, so the finalizer path touches no managed
            // objects.
            if (disposing)
            {
                // The watcher is stopped before the write below, so saving on dispose does not
                // trigger a reload in this same instance.
                if (m_fileWatcher != null)
                {
                    m_fileWatcher.Changed -= m_fileWatcher_Changed;
                    m_fileWatcher.Dispose();
                    m_fileWatcher = null;
                }

                if (m_isCacheModified)
                {
                    this.WriteCacheToDisk();
                }
            }
        }

        #region IFirmwareCompatibilityCache Members

        /// <summary>
        /// Finds the metafile name to which a given firmware is presumed compatible.
        /// </summary>
        /// <param name="firmwareName">Name of the firmware.</param>
        /// <returns>The metafile name, or the same firmware name provided if compatibility is unknown.</returns>
        public string ObtainCompatibleMetafileName(string firmwareName)
        {
            FirmwareCompatibility value;
            // An unknown name maps to itself. A null name throws from the dictionary.
            lock (m_syncRoot)
            {
                string compatibleName = m_compatibility.TryGetValue(firmwareName, out value)
                    ? value.Name
                    : firmwareName;
                return compatibleName;
            }
        }

        /// <summary>
        /// Checks if a given device is compatible with a given firmware.
        /// </summary>
        /// <param name="firmwareName">Name of the firmware.</param>
        /// <param name="deviceVersion">Version of the device.</param>
        /// <param name="deviceName">Name of the device.</param>
        /// <returns>True if the versions and names match.</returns>
        public bool IsFirmwareCompatible(string firmwareName, Version deviceVersion, string deviceName)
        {
            FirmwareCompatibility value;
            // Example: after Add("ICD_MK2", "ICD", 1.2), firmware ICD_MK2 is compatible with
            // device ICD at 1.2 or 1.5, but not at 1.1, and never with device ICD_MK2. An unmapped
            // firmware matches only a device of the same name, at any version.
            lock (m_syncRoot)
            {
                bool isCompatible = m_compatibility.TryGetValue(firmwareName, out value)
                    ? ((value.Name == deviceName) && (value.MinimumCompatibleVersion <= deviceVersion))
                    : (firmwareName == deviceName);
                return isCompatible;
            }
        }

        /// <summary>
        /// Adds a new mapping between a firmware name and its compatibility with a given device version and name.
        /// </summary>
        /// <param name="firmwareName">Name of the firmware.</param>
        /// <param name="compatibleName">The device name to which the firmware is considered compatible.</param>
        /// <param name="version">The device version to which the firmware is considered compatible.</param>
        public void Add(string firmwareName, string compatibleName, Version version)
        {
            // Null or empty firmware names are ignored without raising the event.
            if (!string.IsNullOrEmpty(firmwareName))
            {
                FirmwareCompatibility value;

                lock (m_syncRoot)
                {
                if (m_compatibility.TryGetValue(firmwareName, out value))
                {
                    // An existing entry keeps its first compatible name. A call naming another
                    // device is ignored, and a matching call can only lower the minimum version.
                    // Example: from a minimum of 2.0, adding 1.4 gives 1.4, and adding 3.0
                    // afterwards leaves 1.4.
                    if ((compatibleName == value.Name) &&
                        (version < value.MinimumCompatibleVersion))
                    {
                        value.MinimumCompatibleVersion = version;
                    }
                }
                else
                {
                    m_compatibility[firmwareName] = new FirmwareCompatibility(compatibleName)
                    {
                        MinimumCompatibleVersion = version
                    };
                }
                }
                // The event is raised, and the cache marked for saving, on every call with a
                // non-empty name, whether or not the entry changed.
                this.OnCacheUpdated(EventArgs.Empty);
                m_isCacheModified = true;
            }
        }

        /// <summary>
        /// Event fired when the caches has been updated.
        /// </summary>
        public event EventHandler CacheUpdated;

        private void OnCacheUpdated(EventArgs args)
        {
            if (this.CacheUpdated != null)
            {
                this.CacheUpdated(this, args);
            }
        }

        /// <summary>
        /// Event fired when the cache has been reset.
        /// </summary>
        public event EventHandler CacheReset;

        private void OnCacheReset(EventArgs args)
        {
            if (this.CacheReset != null)
            {
                this.CacheReset(this, args);
            }
        }

        /// <summary>
        /// Obtains a list of (firmware name, firmware version) for all devices to which one should be compatible.
        /// </summary>
        public Func<IEnumerable<(string, Version)>> GetDeviceCompatibilities { get; set; }

        #endregion

        private void m_fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // A failed or empty reload resets the cache to its defaults and raises CacheReset. The
            // startup callback is not run here.
            lock (m_syncRoot)
            {
                try
                {
                    if (!this.LoadCacheFromDisk())
                    {
                        this.ClearCache();
                    }
                }
                catch (IOException)
                {
                    // The file is still in use; a later change event reloads it.
                }
            }
        }

        /// <summary>
        /// Reads the compatibility cache from the persistence file.
        /// </summary>
        /// <returns>False if the file on disk is corrupted.</returns>
        private bool LoadCacheFromDisk()
        {
            bool changed = false;
            if (File.Exists(m_persistenceFilePath))
            {
                bool corrupted = false;
                try
                {
                    // Loaded entries merge over the current map rather than replacing it. Only a
                    // truncated file counts as corrupt, and other I/O errors propagate to the
                    // caller.
                    using (Stream inputStream = File.Open(m_persistenceFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (inputStream.Length > 0)
                        {
                            using (BinaryReader reader = new BinaryReader(inputStream))
                            {
                                int version = reader.ReadInt32();
                                if (version <= s_persistenceVersion)
                                {
                                    if (version >= s_persistenceVersion)
                                    {   // older versions are not read, so that the cache gets rebuilt
                                        var count = reader.ReadInt32();
                                        for (int i = 0; i < count; i++)
                                        {
                                            string name = reader.ReadString();
                                            // After the version and count, each entry holds the
                                            // firmware-name key, then the entry's name, major and
                                            // minor.
                                            m_compatibility[name] = new FirmwareCompatibility(reader);
                                        }

                                        changed = (count > 0);
                                    }
                                    else
                                    {
                                        Log.Add(Severity.Info, s_logSource, Resources.Info_CompatibilityCacheRebuild);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (System.IO.EndOfStreamException)
                {
                    // Entries read before the truncation stay in the map. The false return lets
                    // the caller clear them.
                    corrupted = true;
                    Log.Add(Severity.Warning, s_logSource, Resources.Error_CorruptFileDetected, m_persistenceFilePath);
                }

                if (corrupted && IOOperation.PerformWithRetries(() => TryDelete(m_persistenceFilePath)))
                {
                    Log.Add(Severity.Info, s_logSource, Resources.Error_CorruptFileDeleted, m_persistenceFilePath);
                }
            }
            return changed;
        }

        /// <summary>
        /// Writes the compatibility cache to the persistence file.
        /// </summary>
        private void WriteCacheToDisk()
        {
            if (m_compatibility.Any())
            {
                using (Stream writeStream = File.Create(m_persistenceFilePath))
                {
                    using (BinaryWriter writer = new BinaryWriter(writeStream))
                    {
                        writer.Write(s_persistenceVersion);
                        // The write order must match LoadCacheFromDisk: version, count, then each
                        // key followed by its entry.
                        writer.Write(m_compatibility.Count);
                        foreach (var item in m_compatibility)
                        {
                            writer.Write(item.Key);
                            item.Value.Write(writer);
                        }
                    }
                }
            }
            else
            {
                IOOperation.PerformWithRetries(() => TryDelete(m_persistenceFilePath));
            }
        }

        /// <summary>
        /// Deletes the given  file, ignoring file not found file or directory not found exceptions.
        /// </summary>
        /// <param name="filePath">File to delete.</param>
        /// <returns>True if the delete of the file succeeded. False otherwise.</returns>
        private static bool TryDelete(string filePath)
        {
            try
            {
                // File.Delete does not throw for a missing file, and a missing directory is also
                // treated as nothing left to delete.
                File.Delete(filePath);
                return true;
            }
            catch (DirectoryNotFoundException)
            {   // nothing to delete, return success
                return true;
            }
            catch (Exception exc) when (exc is ArgumentException || exc is NotSupportedException || exc is IOException || exc is UnauthorizedAccessException)
            {
                // Only the listed exception types give false. Any other exception propagates.
                return false;
            }
        }



        /// <summary>
        /// Clears the recipe compatibility information.
        /// Should be invoked when the device recipes are updated.
        /// </summary>
        private void ClearCache()
        {
            m_compatibility.Clear();
            // Defaults are restored at once, so the built-in mappings survive every reset.
            this.AddDefaultsToCache();

            OnCacheReset(EventArgs.Empty);
        }

        /// <summary>
        /// Populate the cache with known relationships between firmware and device metafile names.
        /// </summary>
        private void AddDefaultsToCache()
        {
            m_compatibility[s_icdMk2] = new FirmwareCompatibility(s_icd);
            m_compatibility[s_icdLiteMk2] = new FirmwareCompatibility(s_icdLite);
        }
    }
}

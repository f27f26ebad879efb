/*
 * Keeps an in-memory map from product numbers to component names and persists it in a versioned
 * binary file. The constructor loads the file and empties the map if that load left it dirty, then
 * watches the file so later changes to it are merged in under m_lock. Add stores entries, clears
 * the dirty flag and raises CacheUpdated. On Dispose the map is written back to the file, or the
 * file is deleted if the cache is still dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Diagnostics;
using System.Linq;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// Exposes a cache of product numbers to component names.
    public class FirmwareComponentCache : IFirmwareComponentCache, IDisposable
    {
        #region Fields

        /// <summary>
        /// Ordinal comparison, so product numbers match case-sensitively and independent of
        /// culture.
        /// </summary>
        private readonly IDictionary<string, string> m_components           = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        private readonly string                      m_persistenceFilePath;
        private FileSystemWatcher                    m_fileWatcher;
        private readonly object                      m_lock = new object();
        /// <summary>
        /// Starts true, so a missing, empty, unreadable or newer-version file leaves the cache
        /// dirty; it turns false only when a file with a nonzero count is read or Add is called.
        /// </summary>
        private bool m_isCacheDirty = true;
        private const int s_persistenceVersion = 1;
        private const string s_logSource = "FirmwareComponentCache";

        #endregion

        #region Constructors

        public FirmwareComponentCache(string persistenceFilePath)
        {
            // Null and empty paths are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(persistenceFilePath))
            {
                throw new ArgumentNullException("persistenceFilePath");
            }
            
            m_persistenceFilePath   = persistenceFilePath;
            LoadCacheFromDisk();

            // When nothing usable was loaded, the map is emptied and stays dirty, so a Dispose
            // before any Add deletes the file.
            if (m_isCacheDirty)
            {
                ClearCache();
            }

            // The watcher filters on the file name within the file's directory; with
            // IncludeSubdirectories a same-named file in a subdirectory also raises Changed, which
            // reloads the main file.
            m_fileWatcher               = new FileSystemWatcher(Path.GetDirectoryName(persistenceFilePath), Path.GetFileName(persistenceFilePath));
            m_fileWatcher.EnableRaisingEvents
                                        = true;
            m_fileWatcher.IncludeSubdirectories
                                        = true;
            m_fileWatcher.Changed      += m_fileWatcher_Changed;
        }

        /// <summary>
        /// Reloading merges file entries into the map: matching keys are overwritten, and keys
        /// absent from the file are kept. A reloaded file whose count is 0 sets the dirty flag
        /// again even though the map keeps its entries.
        /// </summary>
        void m_fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (m_lock)
            {
                LoadCacheFromDisk();
            }
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, so finalization neither touches the watcher nor writes or deletes the
        /// file.
        /// </summary>
        ~FirmwareComponentCache()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is detached before the file is written below, so that write cannot
                // trigger a reload into this cache.
                if (m_fileWatcher != null)
                {
                    m_fileWatcher.Changed   -= m_fileWatcher_Changed;
                    m_fileWatcher.Dispose();
                    m_fileWatcher   = null;
                }

                lock (m_lock)
                {
                    if (m_isCacheDirty)
                    {
                        DeleteCacheFromDisk();
                    }
                    else
                    {
                        WriteCacheToDisk();
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// Indicates that the cache is 'dirty' and contains invalid
        /// information that has not been saved to disk.
        public bool IsCacheDirty
        {
            get { return m_isCacheDirty; }
        }

        #endregion

        #region IFirmwareComponentCache implementation

        /// Obtains the component name given a product number.
        /// 
        /// <param name="productNumber"/>
        public string ObtainComponentNameFromProductNumber(string productNumber)
        {
            string componentName;
            bool found;
            // The lookup happens under the lock; the warning is logged after the lock is released.
            lock (m_lock)
            {
                found = m_components.TryGetValue(productNumber, out componentName);
            }
            if (!found)
            {
                Log.Add(Severity.Warning, s_logSource,
                    "Unable to find component name information for product number {0}",
                    productNumber);
            }

            // Null when the product number is not present, since TryGetValue sets the out value to
            // its default.
            return componentName;
        }

        public void Add(string productNumber, string componentName)
        {
            // Null or empty product numbers are dropped without raising CacheUpdated.
            if (string.IsNullOrEmpty(productNumber))
            {
                return;
            }

            lock (m_lock)
            {
                m_components[productNumber] = componentName;
                m_isCacheDirty              = false;
            }
            // Raised after the lock is released, so handlers run without holding m_lock.
            OnCacheUpdated(EventArgs.Empty);
        }

        /// Raised when the cache has been updated.
        public event EventHandler CacheUpdated;

        protected virtual void OnCacheUpdated(EventArgs args)
        {
            if (CacheUpdated != null)
            {
                CacheUpdated(this, args);
            }
        }
        #endregion

        #region Methods

        private void LoadCacheFromDisk()
        {
            if (File.Exists(m_persistenceFilePath))
            {
                try
                {
                    // The file can vanish between the Exists check and this open, or be held open
                    // or partly written by another process; such I/O errors are ignored.
                    using (var stream = File.Open(m_persistenceFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // An empty file leaves both the map and the dirty flag unchanged.
                        if (stream.Length > 0)
                        {
                            using (var reader = new BinaryReader(stream))
                            {
                                var version = reader.ReadInt32();
                                // Versions up to s_persistenceVersion are read; a file with a
                                // higher version is skipped entirely.
                                if (version <= s_persistenceVersion)
                                {
                                    var count = reader.ReadInt32();
                                    // Example: version 1 with count 2 reads two key/value pairs
                                    // and clears the dirty flag. A truncated file raises
                                    // EndOfStreamException, an IOException, so pairs read before
                                    // the truncation stay in the map.
                                    m_isCacheDirty  = count == 0;
                                    for (var i = 0; i < count; ++i)
                                    {
                                        var productNumber   = reader.ReadString();
                                        var componentName   = reader.ReadString();
                                        m_components[productNumber]
                                                            = componentName;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void WriteCacheToDisk()
        {
            // File.Create creates or truncates the file. The layout is an Int32 version, an Int32
            // count, then a length-prefixed key and value string for each entry, which is the
            // order LoadCacheFromDisk reads.
            using (var stream = File.Create(m_persistenceFilePath))
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(s_persistenceVersion);
                    writer.Write(m_components.Count);
                    foreach (var kvp in m_components)
                    {
                        writer.Write(kvp.Key);
                        writer.Write(kvp.Value);
                    }
                }
            }
        }

        private void DeleteCacheFromDisk()
        {
            if (File.Exists(m_persistenceFilePath))
            {
                File.Delete(m_persistenceFilePath);
            }
        }

        private void ClearCache()
        {
            // Setting the flag means a following Dispose deletes the persisted file unless Add
            // runs first.
            m_components.Clear();
            m_isCacheDirty      = true;
        }
        #endregion
    }
}

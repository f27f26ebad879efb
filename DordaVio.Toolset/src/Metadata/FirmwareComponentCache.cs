/*
 * Maps firmware product numbers to component names, keeping the map in a binary file between runs.
 * The constructor loads that file and empties the map if the load did not give a usable result.
 * While the map is marked dirty, the first lookup rebuilds it from the firmware component XAML
 * parts of the metadata cache's latest packages. A MetadataAdded event from the metadata cache
 * marks the map dirty and raises CacheUpdated. Dispose saves the map when it is clean and deletes
 * the file when it is dirty.
 */
using DordaVio.Diagnostics;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Markup;

namespace DordaVio.Toolset.Metadata
{
    public class FirmwareComponentCache : IFirmwareComponentCache, IDisposable
    {
        private const string s_firmwareComponentsFileName = "FirmwareComponents.xaml";
        private const int s_persistenceVersion = 1;
        private const string s_logSource = "FirmwareComponentCache";
        /// <summary>
        /// Starts true so that a missing, empty or unreadable file leads to a cleared map that is
        /// rebuilt from metadata.
        /// </summary>
        private bool m_isCacheDirty = true;
        private readonly string m_persistenceFilePath;
        /// <summary>
        /// Ordinal comparison matches product numbers exactly and case-sensitively.
        /// </summary>
        private readonly IDictionary<string, string> m_components = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly MetadataCache m_metadataCache;

        public FirmwareComponentCache(string persistenceFilePath, MetadataCache cache)
        {
            if (String.IsNullOrEmpty(persistenceFilePath))
            {
                throw new ArgumentNullException("persistenceFilePath");
            }

            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            m_metadataCache = cache;
            m_metadataCache.MetadataAdded += m_metadataCache_MetadataAdded;

            m_persistenceFilePath = persistenceFilePath;
            LoadCacheFromDisk();

            // The flag is still true after a load that found no file, an empty file, a higher
            // version or zero entries, so the map is emptied.
            if (m_isCacheDirty)
            {
                ClearCache();
            }
        }

        ~FirmwareComponentCache()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removing the handler stops the metadata cache from keeping this instance
                // referenced. The finalizer path skips this step.
                m_metadataCache.MetadataAdded -= m_metadataCache_MetadataAdded;

                // A dirty map may not match the metadata, so the file is deleted rather than
                // saved. The next instance then rebuilds from metadata.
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

        public string ObtainComponentNameFromProductNumber(string productNumber)
        {
            // Rebuilds lazily, on the first lookup after construction or after a MetadataAdded
            // event.
            if (m_isCacheDirty)
            {
                PopulateCacheFromMetadata();
            }

            string result;
            if (!m_components.TryGetValue(productNumber, out result))
            {
                Log.Add(Severity.Warning, s_logSource, "Unable to find component name information for product number {0}", productNumber);
            }

            // Null when the product number is not in the map.
            return result;
        }

        public event EventHandler CacheUpdated;

        protected virtual void OnCacheUpdated(EventArgs args)
        {
            if (CacheUpdated != null)
            {
                CacheUpdated(this, args);
            }
        }

        private void m_metadataCache_MetadataAdded(object sender, EventArgs e)
        {
            // Only marks the map. The rebuild waits until the next lookup.
            m_isCacheDirty = true;

            OnCacheUpdated(EventArgs.Empty);
        }

        private void LoadCacheFromDisk()
        {
            if (File.Exists(m_persistenceFilePath))
            {
                try
                {
                    // FileShare.None opens the file exclusively. The catch below covers a file
                    // removed between the Exists check and the open.
                    using (Stream fileStream = File.Open(m_persistenceFilePath, 
                                                        FileMode.Open, 
                                                        FileAccess.Read, 
                                                        FileShare.None))
                    {
                        if (fileStream.Length > 0)
                        {
                            using (BinaryReader reader = new BinaryReader(fileStream))
                            {
                                int version = reader.ReadInt32();
                                // A higher version is ignored, which leaves the flag true so the
                                // map is rebuilt from metadata.
                                if (version <= s_persistenceVersion)
                                {
                                    int count = reader.ReadInt32();
                                    // A file holding zero entries counts as dirty, so an empty
                                    // saved map is rebuilt rather than trusted.
                                    m_isCacheDirty = count == 0;
                                    for (int i = 0; i < count; ++i)
                                    {
                                        string productNumber = reader.ReadString();
                                        string componentName = reader.ReadString();
                                        m_components[productNumber] = componentName;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (FileNotFoundException) { }
            }
        }

        private void WriteCacheToDisk()
        {
            using (Stream fileStream = File.Create(m_persistenceFilePath))
            using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                // The layout is an Int32 version, an Int32 entry count, then length-prefixed key
                // and value strings for each entry. LoadCacheFromDisk reads them in this order.
                writer.Write(s_persistenceVersion);
                writer.Write(m_components.Count);
                foreach (var kvp in m_components)
                {
                    writer.Write(kvp.Key);
                    // A null name is stored as an empty string, so after a reload it comes back as
                    // "" rather than null.
                    writer.Write(kvp.Value ?? String.Empty);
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
            m_components.Clear();
            m_isCacheDirty = true;
        }

        private void PopulateCacheFromMetadata()
        {
            // Existing entries are not cleared. Names from each part overwrite entries with the
            // same product number, and the last part read wins.
            IEnumerable<MetadataKey> keys = GetLatestMetdataKeys();
            foreach (MetadataKey key in keys)
            {
                Stream partStream;
                if (m_metadataCache.TryGetStreamForCachePackagePart(key, 
                                                        s_firmwareComponentsFileName, 
                                                        out partStream))
                {
                    using (partStream)
                    {
                        try
                        {
                            FirmwareComponentCollection components = (FirmwareComponentCollection)XamlReader.Load(partStream);
                            foreach (FirmwareComponent component in components)
                            {
                                m_components[component.ProductNumber] = component.Name;
                            }
                        }
                        catch (XamlParseException ex)
                        {
                            // A part that fails to parse is logged and skipped. The entries
                            // already added from earlier parts are kept.
                            Log.Add(s_logSource, ex);
                        }
                    }
                }
            }

            // Marked clean even when no part was found or parsing failed, so no further rebuild
            // happens until the next MetadataAdded event.
            m_isCacheDirty = false;
        }

        private IEnumerable<MetadataKey> GetLatestMetdataKeys()
        {
            Dictionary<MetadataKey, bool> distinctKeys = new Dictionary<MetadataKey, bool>();
            foreach (MetadataKey key in m_metadataCache.GetCachedMetadataKeys())
            {
                MetadataKey latestKey = m_metadataCache.GetLatestMetadataKey(key);
                // The dictionary is used as a set. If two cached keys both resolve to the same
                // latest key K, K is returned once and its part is read once.
                distinctKeys[latestKey] = true;
            }

            return distinctKeys.Keys;
        }

        public void Add(string productNumber, string componentName)
        {
            // A null product number is ignored. The dirty flag is left as it is, so a pending
            // rebuild still runs on the next lookup.
            if (productNumber != null)
            {
                m_components[productNumber] = componentName;

                OnCacheUpdated(EventArgs.Empty);
            }
        }
    }
}

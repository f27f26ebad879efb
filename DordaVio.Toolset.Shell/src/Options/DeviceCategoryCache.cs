namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Markup;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// The default device category of each kind of device: what the metadata of a device (its DeviceCategory part)
    /// names for the device and for its auxiliary devices, and what was added by hand; kept in a file of the hidden
    /// store and read again from the metadata whenever metadata is added.
    /// </summary>
    public sealed class DeviceCategoryCache : IDeviceCategoryCache, IDisposable
    {
        private const string s_deviceCategoryFileName = "DeviceCategory.xaml";
        private const int s_currentVersion = 1;
        private const string s_source = nameof(DeviceCategoryCache);

        private readonly string m_filePath;
        private readonly MetadataCache m_metadataCache;
        private readonly Dictionary<string, string> m_categories = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly object m_lock = new object();
        private bool m_isCacheDirty = true;

        public DeviceCategoryCache(string filePath, MetadataCache metadataCache)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            m_filePath = filePath;
            m_metadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
            m_metadataCache.MetadataAdded += MetadataCache_MetadataAdded;

            m_isCacheDirty = !OptionsFile.TryLoad(m_filePath, s_currentVersion, s_source, (reader, version) =>
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    m_categories[reader.ReadString()] = reader.ReadString();
                }
            }, out _);
        }

        public event EventHandler CacheUpdated;

        /// <summary>
        /// Gets the default category of a device (by its metadata name) or of an auxiliary device (by its name);
        /// null when none is known.
        /// </summary>
        public string ObtainDefaultDeviceCategory(string metafileName)
        {
            if (string.IsNullOrEmpty(metafileName))
            {
                return null;
            }

            lock (m_lock)
            {
                if (m_isCacheDirty)
                {
                    PopulateFromMetadata();
                }

                return m_categories.TryGetValue(metafileName, out string category) ? category : null;
            }
        }

        /// <summary>
        /// Records the default category of a kind of device.
        /// </summary>
        public void Add(string metafileName, string deviceCategory)
        {
            if (string.IsNullOrEmpty(metafileName))
            {
                throw new ArgumentNullException(nameof(metafileName));
            }

            lock (m_lock)
            {
                m_categories[metafileName] = deviceCategory ?? string.Empty;
                Save();
            }

            CacheUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            m_metadataCache.MetadataAdded -= MetadataCache_MetadataAdded;
            lock (m_lock)
            {
                Save();
            }
        }

        private void MetadataCache_MetadataAdded(object sender, EventArgs e)
        {
            lock (m_lock)
            {
                m_isCacheDirty = true;
            }

            CacheUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void PopulateFromMetadata()
        {
            var latestKeys = m_metadataCache.GetCachedMetadataKeys().Select(key => m_metadataCache.GetLatestMetadataKey(key)).Distinct();
            foreach (MetadataKey key in latestKeys)
            {
                if (!m_metadataCache.TryGetStreamForCachePackagePart(key, s_deviceCategoryFileName, out Stream partStream))
                {
                    continue;
                }

                using (partStream)
                {
                    ReadCategories(key, partStream);
                }
            }

            m_isCacheDirty = false;
            Save();
        }

        /// <summary>
        /// Takes the categories a metadata's DeviceCategory part (XAML) names.
        /// </summary>
        private void ReadCategories(MetadataKey key, Stream partStream)
        {
            try
            {
                if (System.Windows.Markup.XamlReader.Load(partStream) is DeviceCategory category)
                {
                    if (!string.IsNullOrEmpty(category.Default))
                    {
                        m_categories[key.MetadataName] = category.Default;
                    }

                    foreach (AuxiliaryDeviceCategory auxiliary in category.AuxiliaryDevices.Where(a => !string.IsNullOrEmpty(a.DeviceName)))
                    {
                        m_categories[auxiliary.DeviceName] = auxiliary.Default ?? string.Empty;
                    }
                }
            }
            catch (XamlParseException ex)
            {
                Log.Add(s_source, ex);
            }
        }

        private void Save()
        {
            var entries = m_categories.ToList();
            OptionsFile.Save(m_filePath, s_currentVersion, writer =>
            {
                writer.Write(entries.Count);
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value);
                }
            });
        }
    }
}

namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// The pictures of the devices: the DeviceImage part of each device's metadata, decoded once, and the picture of
    /// a device known only by its telemetry. Raises <see cref="ImagesUpdated"/> when metadata is added, so that the
    /// views ask again.
    /// </summary>
    public sealed class DeviceImageCache : IDisposable
    {
        private const string s_deviceImageFileName = "DeviceImage.png";
        private const string s_telemetryImagePath = "Resources/Images/TelemetryDevice.png";
        private const string s_source = nameof(DeviceImageCache);

        private readonly MetadataCache m_metadataCache;
        private readonly Dictionary<MetadataKey, ImageSource> m_images = new Dictionary<MetadataKey, ImageSource>();
        private ImageSource m_telemetryImage;

        public DeviceImageCache(MetadataCache metadataCache)
        {
            m_metadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
            m_metadataCache.MetadataAdded += MetadataCache_MetadataAdded;
        }

        public event EventHandler ImagesUpdated;

        /// <summary>
        /// Gets the picture of a device known only by its telemetry.
        /// </summary>
        public ImageSource TelemetryImage
        {
            get
            {
                return m_telemetryImage ?? (m_telemetryImage = MetadataSpecificApp.LoadImage(typeof(DeviceImageCache).Assembly, s_telemetryImagePath));
            }
        }

        /// <summary>
        /// Gets the picture of the device of a metadata (the version given, else the latest cached version of that
        /// metadata); null when its metadata has none.
        /// </summary>
        public ImageSource GetImageSourceForKey(MetadataKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (m_images)
            {
                if (!m_images.TryGetValue(key, out ImageSource image))
                {
                    image = LoadImage(key);
                    m_images[key] = image;
                }

                return image;
            }
        }

        public void Dispose()
        {
            m_metadataCache.MetadataAdded -= MetadataCache_MetadataAdded;
        }

        private ImageSource LoadImage(MetadataKey key)
        {
            MetadataKey cachedKey = m_metadataCache.ContainsSpecificMetadata(key)
                ? key
                : m_metadataCache.GetCachedMetadataKeys().Where(k => k.MetadataName == key.MetadataName).OrderByDescending(k => k.AssemblyVersion).FirstOrDefault();
            if (cachedKey == null || !m_metadataCache.TryGetStreamForCachePackagePart(cachedKey, s_deviceImageFileName, out Stream stream))
            {
                return null;
            }

            using (stream)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is IOException || ex is ArgumentException)
                {
                    Log.Add(s_source, ex);
                    return null;
                }
            }
        }

        private void MetadataCache_MetadataAdded(object sender, EventArgs e)
        {
            lock (m_images)
            {
                m_images.Clear();
            }

            ImagesUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}

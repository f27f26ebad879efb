using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The display names of devices by their metadata name (and the names of their ancillary devices), as the
    /// metadata and the devices report them; kept in a file of the hidden store: read on construction, written on
    /// each change. Metadata application domains read it through remoting, so the object is marshalled by
    /// reference.
    /// </summary>
    public sealed class DeviceNameCache : MarshalByRefObject, IDeviceNameCache, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_logSource = nameof(DeviceNameCache);

        private readonly string m_filePath;
        private readonly object m_lock = new object();
        private readonly Dictionary<string, string> m_deviceNames = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> m_ancillaryDeviceNames = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public DeviceNameCache(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            m_filePath = filePath;
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(filePath)))
                    {
                        if (reader.ReadInt32() == s_currentVersion)
                        {
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                string metadataName = reader.ReadString();
                                m_deviceNames[metadataName] = reader.ReadString();
                                int ancillaryCount = reader.ReadInt32();
                                var ancillaryNames = new List<string>(ancillaryCount);
                                for (int j = 0; j < ancillaryCount; j++)
                                {
                                    ancillaryNames.Add(reader.ReadString());
                                }
                                m_ancillaryDeviceNames[metadataName] = ancillaryNames;
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    Log.Add(s_logSource, ex);
                }
            }
        }

        /// <summary>
        /// The name of the file the cache is kept in, in the hidden store.
        /// </summary>
        public static string HiddenFileName => "DeviceNames.bin";

        /// <summary>
        /// Raised after a name was recorded or changed.
        /// </summary>
        public event EventHandler CacheUpdated;

        public void Add(string metadataName, string deviceName, IEnumerable<string> ancillaryDeviceNames)
        {
            if (string.IsNullOrEmpty(metadataName))
                throw new ArgumentNullException(nameof(metadataName));

            var ancillaryNames = ancillaryDeviceNames?.Where(name => !string.IsNullOrEmpty(name)).ToList() ?? new List<string>();
            bool changed;
            lock (m_lock)
            {
                changed = !m_deviceNames.TryGetValue(metadataName, out string known) || known != (deviceName ?? string.Empty)
                          || !m_ancillaryDeviceNames.TryGetValue(metadataName, out List<string> knownAncillaries)
                          || !knownAncillaries.SequenceEqual(ancillaryNames);
                if (changed)
                {
                    m_deviceNames[metadataName] = deviceName ?? string.Empty;
                    m_ancillaryDeviceNames[metadataName] = ancillaryNames;
                    Save();
                }
            }

            if (changed)
            {
                CacheUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the device name recorded for a metadata name; the metadata name itself when none is (callers name
        /// devices and metadata keys by it).
        /// </summary>
        public string GetDeviceName(string metadataName)
        {
            if (string.IsNullOrEmpty(metadataName))
                return null;

            lock (m_lock)
            {
                return m_deviceNames.TryGetValue(metadataName, out string deviceName) && deviceName.Length > 0 ? deviceName : metadataName;
            }
        }

        /// <summary>
        /// Gets the ancillary device names recorded under a metadata name, or else under the entry whose device
        /// name it is; null when none is.
        /// </summary>
        public IEnumerable<string> GetAncillaryDeviceNames(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            lock (m_lock)
            {
                string key = m_deviceNames.ContainsKey(name) ? name : m_deviceNames.FirstOrDefault(entry => entry.Value == name).Key;
                return key != null && m_ancillaryDeviceNames.TryGetValue(key, out List<string> names) ? names.ToList() : null;
            }
        }

        /// <summary>
        /// The cache lives as long as the application: it is never disconnected by a lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
        }

        private void Save()
        {
            try
            {
                IOOperation.PerformWithRetries(() =>
                {
                    using (var writer = new BinaryWriter(File.Create(m_filePath)))
                    {
                        writer.Write(s_currentVersion);
                        writer.Write(m_deviceNames.Count);
                        foreach (KeyValuePair<string, string> entry in m_deviceNames)
                        {
                            writer.Write(entry.Key);
                            writer.Write(entry.Value);
                            List<string> ancillaryNames = m_ancillaryDeviceNames.TryGetValue(entry.Key, out List<string> names) ? names : new List<string>();
                            writer.Write(ancillaryNames.Count);
                            ancillaryNames.ForEach(writer.Write);
                        }
                    }
                    return true;
                });
            }
            catch (IOException ex)
            {
                Log.Add(s_logSource, ex);
            }
        }
    }
}

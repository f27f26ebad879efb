namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;

    /// <summary>
    /// Keeps the device the user works with (the active device) among the devices of the services, and remembers it
    /// in a file of the hidden store so that the same device is active again at the next start, as soon as it is
    /// found. A device that leaves its collection stops being active. Metadata application domains reach it through
    /// remoting, so the object is marshalled by reference.
    /// </summary>
    public sealed class CommsManager : MarshalByRefObject, ICommsManager, IDisposable
    {
        private const int s_currentVersion = 1;
        private const string s_source = nameof(CommsManager);

        private readonly List<IEnumerable<IDevice>> m_deviceCollections;
        private readonly string m_filePath;
        private readonly ObservableCollection<IDevice> m_connectedDevices = new ObservableCollection<IDevice>();
        private DeviceKey m_savedKey;
        private IDevice m_activeDevice;
        private bool m_disposed;

        /// <summary>
        /// Creates the manager over the device collections of the services.
        /// </summary>
        /// <param name="deviceCollections">The devices of each service; a collection that reports its changes is followed.</param>
        /// <param name="filePath">The file the active device is remembered in.</param>
        public CommsManager(IEnumerable<IEnumerable<IDevice>> deviceCollections, string filePath)
        {
            if (deviceCollections == null)
            {
                throw new ArgumentNullException(nameof(deviceCollections));
            }

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            m_deviceCollections = deviceCollections.ToList();
            m_filePath = filePath;
            UpdateConnectedDevices();

            OptionsFile.TryLoad(m_filePath, s_currentVersion, s_source, (reader, version) =>
            {
                if (reader.ReadBoolean())
                {
                    m_savedKey = new DeviceKey(reader.ReadString(), reader.ReadString(), reader.ReadInt32(), reader.ReadBoolean());
                }
            }, out bool loadErrors);
            LoadErrors = loadErrors;

            foreach (INotifyCollectionChanged collection in m_deviceCollections.OfType<INotifyCollectionChanged>())
            {
                collection.CollectionChanged += Devices_CollectionChanged;
            }

            if (m_savedKey != null)
            {
                m_activeDevice = FindDevice(m_savedKey);
            }
        }

        public event EventHandler ActiveDeviceChanging;

        public event EventHandler ActiveDeviceChanged;

        /// <summary>
        /// Gets the devices of all the services' collections, kept in step with them.
        /// </summary>
        public ObservableCollection<IDevice> ConnectedDevices => m_connectedDevices;

        /// <summary>
        /// Gets whether the file failed to load (no device is remembered).
        /// </summary>
        public bool LoadErrors { get; }

        /// <summary>
        /// Gets or sets the active device (null for none); a new active device is remembered at once.
        /// </summary>
        public IDevice ActiveDevice
        {
            get { return m_activeDevice; }
            set { SetActiveDevice(value, true); }
        }

        /// <summary>
        /// The manager lives as long as the application: it is never disconnected by a lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                foreach (INotifyCollectionChanged collection in m_deviceCollections.OfType<INotifyCollectionChanged>())
                {
                    collection.CollectionChanged -= Devices_CollectionChanged;
                }

                Save();
            }
        }

        private void SetActiveDevice(IDevice device, bool remember)
        {
            if (!ReferenceEquals(m_activeDevice, device))
            {
                ActiveDeviceChanging?.Invoke(this, EventArgs.Empty);
                m_activeDevice = device;
                if (remember)
                {
                    m_savedKey = device?.Key;
                    Save();
                }

                ActiveDeviceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private IDevice FindDevice(DeviceKey key)
        {
            return m_deviceCollections.SelectMany(devices => devices).FirstOrDefault(device => key.Equals(device.Key));
        }

        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateConnectedDevices();

            if (m_activeDevice != null)
            {
                // The active device stops being active when it leaves every collection.
                // It stays remembered, so it is active again when it comes back.
                if (!m_deviceCollections.SelectMany(devices => devices).Contains(m_activeDevice))
                {
                    SetActiveDevice(null, false);
                }
            }
            else if (m_savedKey != null)
            {
                // The remembered device becomes active again when it is found.
                IDevice device = FindDevice(m_savedKey);
                if (device != null)
                {
                    ActiveDevice = device;
                }
            }
        }

        private void UpdateConnectedDevices()
        {
            List<IDevice> devices = m_deviceCollections.SelectMany(collection => collection).Distinct().ToList();
            foreach (IDevice device in m_connectedDevices.Except(devices).ToList())
            {
                m_connectedDevices.Remove(device);
            }

            foreach (IDevice device in devices.Except(m_connectedDevices).ToList())
            {
                m_connectedDevices.Add(device);
            }
        }

        private void Save()
        {
            DeviceKey key = m_savedKey;
            OptionsFile.Save(m_filePath, s_currentVersion, writer =>
            {
                writer.Write(key != null);
                if (key != null)
                {
                    writer.Write(key.MetafileName ?? string.Empty);
                    writer.Write(key.DiscoveredVariant ?? string.Empty);
                    writer.Write(key.SerialNumber);
                    writer.Write(key.IsLittleEndian);
                }
            });
        }
    }
}

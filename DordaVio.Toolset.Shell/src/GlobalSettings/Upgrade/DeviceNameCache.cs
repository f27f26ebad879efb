/*
 * Lazily builds two lookups from an EthernetService. The first maps each discovery device's
 * metadata name to the distinct metafile versions seen for it. The second lists the distinct names
 * of auxiliary devices. Collection-change and version-change events do no rebuilding themselves;
 * they only mark the affected lookup dirty and raise Updated, and the data is rebuilt on the next
 * property read. The version rebuild also subscribes to each discovery device's version changes. A
 * change to the device list drops all those subscriptions, so only current devices are hooked
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Ethernet;
using System.Collections.Concurrent;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    /// <summary>
    /// Class that maintains a cache of the device name and versions for
    /// discovery devices. Intended for use with firmware upgrade views that allows
    /// the user to attempt to select a version from the ethernet device.
    /// </summary>
    internal class DeviceNameCache : IDisposable
    {
        /// <summary>
        /// Keyed by Key.MetadataName. Each list holds distinct versions in the order first seen.
        /// The same dictionary and list objects are cleared and refilled on rebuild.
        /// </summary>
        private readonly Dictionary<string, List<int>> m_deviceVersions = new Dictionary<string, List<int>>();
        private EthernetService m_ethernetService;
        /// <summary>
        /// Starts true so the first read of DeviceVersions builds the data.
        /// </summary>
        private bool m_deviceVersionsDirty = true;
        private bool m_isDisposed;
        /// <summary>
        /// Devices this instance has subscribed to, kept so they can be unsubscribed later. The
        /// rebuild checks this list so no device is subscribed twice.
        /// </summary>
        private readonly List<EthernetDevice> m_hookedUpDevices = new List<EthernetDevice>();
        public event EventHandler Updated;

        private readonly List<string> m_auxDeviceNames = new List<string>();
        private bool m_auxDeviceNamesDirty = true;

        /// <summary>
        /// Only the two collection subscriptions happen here. Per-device version subscriptions wait
        /// until DeviceVersions is first read.
        /// </summary>
        public DeviceNameCache(EthernetService ethernetService)
        {
            m_ethernetService = ethernetService;

            m_ethernetService.AuxiliaryDevices.CollectionChanged += m_ethernetService_AuxiliaryDevices_CollectionChanged;
            m_ethernetService.Devices.CollectionChanged += m_ethernetService_Devices_CollectionChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Set before unhooking, so any handler that still runs afterwards does nothing.
                m_isDisposed = true;
                if (m_ethernetService != null)
                {
                    m_ethernetService.AuxiliaryDevices.CollectionChanged -= m_ethernetService_AuxiliaryDevices_CollectionChanged;
                    m_ethernetService.Devices.CollectionChanged -= m_ethernetService_Devices_CollectionChanged;
                    m_ethernetService = null;

                    foreach (var device in m_hookedUpDevices)
                    {
                        device.MetafileVersionChanged -= device_MetafileVersionChanged;
                    }
                    m_hookedUpDevices.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the live internal dictionary, which a later rebuild clears. Example: two
        /// discovery devices named alike with versions 3 and 3 give one entry with [3]. A third
        /// with version 5 makes it [3, 5].
        /// </summary>
        public Dictionary<string, List<int>> DeviceVersions
        {
            get
            {
                if (m_deviceVersionsDirty)
                {
                    // The flag is cleared before rebuilding. An event raised during the rebuild
                    // sets it again, and the next read rebuilds once more.
                    m_deviceVersionsDirty = false;
                    m_deviceVersions.Clear();

                    // Work on a copy to avoid issues with the collection changed event handlers
                    foreach (var discoveryDevice in m_ethernetService.Devices.Cast<EthernetDevice>().Where(device => device.IsDiscoveryDevice).ToList())
                    {
                        if (!m_hookedUpDevices.Contains(discoveryDevice))
                        {
                            discoveryDevice.MetafileVersionChanged += device_MetafileVersionChanged;
                            m_hookedUpDevices.Add(discoveryDevice);
                        }

                        var deviceName = discoveryDevice.Key.MetadataName;
                        List<int> versions;
                        if (!m_deviceVersions.TryGetValue(deviceName, out versions))
                        {
                            versions = new List<int>();
                            m_deviceVersions.Add(deviceName, versions);
                        }
                        var version = ((IDevice)discoveryDevice).MetafileVersion;
                        if (!versions.Contains(version))
                            versions.Add(version);
                    }
                }
                return m_deviceVersions;
            }
        }

        /// <summary>
        /// Builds a plain name list. Auxiliary devices are not subscribed to, so only their
        /// collection changes mark this dirty.
        /// </summary>
        public List<string> AuxDeviceNames
        {
            get
            {
                if (m_auxDeviceNamesDirty)
                {
                    m_auxDeviceNamesDirty = false;
                    m_auxDeviceNames.Clear();

                    // Work on a copy to avoid issues with the collection changed event handlers
                    foreach (var discoveryDevice in m_ethernetService.AuxiliaryDevices.Cast<AuxiliaryEthernetDevice>().ToList())
                    {
                        var deviceName = discoveryDevice.Key.DeviceName;

                        // Duplicate names collapse to one entry, kept in first-seen order.
                        if (!m_auxDeviceNames.Contains(deviceName))
                            m_auxDeviceNames.Add(deviceName);
                    }
                }
                return m_auxDeviceNames;
            }
        }

        /// <summary>
        /// Invalidates only the auxiliary names. DeviceVersions is left untouched.
        /// </summary>
        private void m_ethernetService_AuxiliaryDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!m_isDisposed)
            {
                m_auxDeviceNamesDirty = true;
                Updated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A device list change can add or remove devices. So the version map is invalidated along
        /// with all per-device subscriptions.
        /// </summary>
        private void m_ethernetService_Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!m_isDisposed)
            {
                // Unhook all devices; the current ones are hooked up again when the versions are next rebuilt
                foreach (var device in m_hookedUpDevices)
                {
                    device.MetafileVersionChanged -= device_MetafileVersionChanged;
                }
                m_hookedUpDevices.Clear();

                m_deviceVersionsDirty = true;
                Updated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The sender could be any hooked device, but the whole version map is rebuilt rather than
        /// one entry.
        /// </summary>
        private void device_MetafileVersionChanged(object sender, EventArgs e)
        {
            if (!m_isDisposed)
            {
                m_deviceVersionsDirty = true;
                Updated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

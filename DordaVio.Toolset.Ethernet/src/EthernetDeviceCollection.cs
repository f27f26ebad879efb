/*
 * Holds Ethernet devices in a keyed collection that mixes discovery devices and telemetry
 * (non-discovery) devices, and keeps outside services in step with its contents. Every insert,
 * replace and remove raises CollectionChanged through OnCollectionChanged, which first unhooks the
 * outgoing devices and hooks the incoming ones. Hooking registers a device with the telemetry
 * service and, for discovery devices, watches its name. Devices that serve as secondary loggers
 * are hidden rather than removed, so they stay in the collection but drop out of serialization.
 * Serialization writes only visible discovery devices. A read-only IList<IDevice> view is exposed
 * alongside the mutable EthernetDevice API.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using Qualefen.Chp.Communication;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Telemetry;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Keys come from each device's Key through GetKeyForItem and are compared with
    /// DeviceKeyEqualityComparer.Instance. The base KeyedCollection therefore throws on an insert
    /// whose key is already present.
    /// </summary>
    [Serializable]
    public class EthernetDeviceCollection
        : KeyedCollection<DeviceKey, EthernetDevice>
        , ISerializable
        , INotifyCollectionChanged
        , IList<IDevice>
    {
        #region Fields (7)

        /// <summary>
        /// Supplies Discovery, TelemetryService and CompatibilityCache to the hooks, removal and
        /// secondary-logger lookups. Both constructors set it before any device is added.
        /// </summary>
        private readonly EthernetService m_ethernetService;

        /// <summary>
        /// Entries are written as "Device_0", "Device_1" and so on, numbered consecutively over
        /// only the devices actually written. The total is stored under the count key, and the
        /// deserialization constructor reads back the same numbering.
        /// </summary>
        private const string s_deviceSerializationKeyPrefix = "Device_";
        private const string s_countSerializationKey = "Count";

        private const string s_logSource = "EthernetDeviceCollection";

        #endregion Fields (7)

        #region Constructors (4)

        public EthernetDeviceCollection(EthernetService ethernetService)
            : base(DeviceKeyEqualityComparer.Instance)
        {
            if (ethernetService == null) {
                throw new ArgumentNullException("ethernetService");
            }

            m_ethernetService = ethernetService;
        }

        /// <summary>
        /// The streaming context must carry an EthernetServiceDeserializationContext; any other
        /// context makes the cast or the read of its Service fail.
        /// </summary>
        protected EthernetDeviceCollection(
            SerializationInfo info,
            StreamingContext context)
            : base(DeviceKeyEqualityComparer.Instance)
        {
            if (info == null) {
                throw new ArgumentNullException("info");
            }

            EthernetServiceDeserializationContext dc = (EthernetServiceDeserializationContext)context.Context;

            // The service has to be set before the loop below, because each Add ends in
            // HookupDevice, which uses the telemetry service.
            m_ethernetService = dc.Service;

            int deviceCount = info.GetInt32(s_countSerializationKey);
            for (int deviceIndex = 0; deviceIndex < deviceCount; deviceIndex++) {
                // Each stored device goes through Add(EthernetDevice), so the replacement rule for
                // matching telemetry devices and the change notification both apply during
                // deserialization.
                Add((EthernetDevice)info.GetValue(s_deviceSerializationKeyPrefix + deviceIndex.ToString(CultureInfo.InvariantCulture), typeof(EthernetDevice)));
            }
        }

        #endregion Constructors (4)

        #region Public Methods (7)

        /// <summary>
        /// Skips telemetry devices and hidden devices. For items [visible discovery A, telemetry T,
        /// hidden discovery H, visible discovery B], it writes Device_0=A, Device_1=B and Count=2.
        /// The number comes from deviceCount, not the item index, so there are no gaps.
        /// </summary>
        public virtual void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            if (info == null) {
                throw new ArgumentNullException("info");
            }

            int deviceCount = 0;
            foreach (EthernetDevice device in Items) {
                if (device.IsDiscoveryDevice && !device.IsHidden) {
                    info.AddValue(s_deviceSerializationKeyPrefix + deviceCount.ToString(CultureInfo.InvariantCulture), device);
                    deviceCount++;
                }
            }

            info.AddValue(s_countSerializationKey, deviceCount);
        }

        /// <summary>
        /// A telemetry device with the same DeviceName and SerialNumber as the incoming device is
        /// swapped out in place, keeping its position. Discovery devices are never matched, so they
        /// are never replaced here. With no match, the device is appended through InsertItem.
        /// </summary>
        public void Add(EthernetDevice device)
        {
            int oldItemIndex = Items.Find(d => {
                return !d.IsDiscoveryDevice
                    && d.DeviceName == device.DeviceName
                    && (d.SerialNumber == device.SerialNumber);
            });

            if (oldItemIndex >= 0)
            {
                var diagKey = device.Key;
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Replacing telemetry device (Device Name: '{0}', Metadata Name: '{1}', Metafile Name: '{2}', Project Name: '{3}', #{4})", diagKey.DeviceName, diagKey.MetadataName, diagKey.MetafileName, diagKey.ProjectName, diagKey.SerialNumber);

                EthernetDevice oldItem = Items[oldItemIndex];
                SetItem(oldItemIndex, device);
                // Disposal comes after SetItem, so the Replace notification has already unhooked
                // the old device from the telemetry service before it is disposed.
                oldItem.Dispose();
            }
            else {
                base.Add(device);
            }
        }

        public void Add(DeviceKey key)
        {
            // This is a linear scan with the same comparer the collection uses for its keys.
            EthernetDevice found = this.FirstOrDefault<EthernetDevice>(d => DeviceKeyEqualityComparer.Instance.Equals(key, d.Key));
            // A hidden device with the same key is made visible again instead of being added a
            // second time. If a visible discovery device already has the key, nothing is added;
            // otherwise a new device is constructed and passed to Add.
            if ((found != null) && found.IsHidden) {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Unhiding device (Device Name: '{0}', Metadata Name: '{1}', Metafile Name: '{2}', Project Name: '{3}', #{4})", key.DeviceName, key.MetadataName, key.MetafileName, key.ProjectName, key.SerialNumber);

                found.IsHidden = false;
            }
            else if ((found == null) || !found.IsDiscoveryDevice) {
                Add(new EthernetDevice(m_ethernetService, key));
            }
        }

        /// <summary>
        /// An IDevice that is not an EthernetDevice becomes null, so the result is false and
        /// canDispose is true.
        /// </summary>
        public bool Remove(IDevice device, out bool canDispose)
        {
            return Remove(device as EthernetDevice, out canDispose);
        }

        [Obsolete]
        public bool Remove(EthernetDevice device)
        {
            bool canDispose;
            return Remove(device, out canDispose);
        }

        /// <summary>
        /// canDispose tells the caller whether it may dispose the device afterwards. A device in
        /// use as a secondary logger is hidden instead, with false returned and canDispose false. A
        /// null device, or one not in the collection, returns false with canDispose true.
        /// </summary>
        public bool Remove(EthernetDevice device, out bool canDispose)
        {
            bool removed = false;
            canDispose = true;

            if (device != null) {
                if (!device.IsUsedAsSecondaryLogger) {
                    removed = base.Remove(device);
                }
                else {
                    device.IsHidden = true;
                    canDispose = false;
                }
            }

            return removed;
        }

        /// <summary>
        /// The flags are copied even when oldDevice is not found, in which case the result is
        /// false. The old device is not disposed here. SetItem raises Replace, which moves the
        /// hooks from the old device to the new one.
        /// </summary>
        internal bool Replace(EthernetDevice newDevice, EthernetDevice oldDevice)
        {
            bool replaced = false;

            // <Description>
            //  The new device has been created and we need to replace the old device in the collection, but make sure it still appears/behaves the same
            //  in the Connect view.
            // </Description>

            newDevice.IsHidden = oldDevice.IsHidden;
            newDevice.IsUsedAsSecondaryLogger = oldDevice.IsUsedAsSecondaryLogger;

            int index = Items.IndexOf(oldDevice);
            if (index >= 0) {
                SetItem(index, newDevice);
                replaced = true;
            }

            return replaced;
        }

        /// <summary>
        /// A device matches when its key name equals fixedDeviceName or that name's compatible
        /// metafile name, and its serial number and network address also match. A match keeps its
        /// visibility and is only flagged. Otherwise discovery is asked for the device at the
        /// address, and a hidden secondary-logger device is created when name and serial agree.
        /// Null is returned when discovery has nothing or either check fails.
        /// </summary>
        internal EthernetDevice GetSecondaryLogger(string fixedDeviceName, IPAddress address, int serialNumber)
        {
            EthernetDevice device = this.FirstOrDefault<EthernetDevice>(d => {
                if (d.Key != null) {
                    if ((d.Key.DeviceName == fixedDeviceName) || (d.Key.DeviceName == m_ethernetService.CompatibilityCache.ObtainCompatibleMetafileName(fixedDeviceName))) {
                        if (d.SerialNumber == serialNumber) {
                            return d.NetworkAddress.Equals(address);
                        }
                    }
                }
                return false;
            });

            if (device == null) {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Secondary device not currently in collection, adding ('{0}' #{1} ({2}))", fixedDeviceName, serialNumber, address);

                DeviceInfo deviceInfo = m_ethernetService.Discovery.GetDeviceInfo(address);
                DeviceKey key = deviceInfo?.ToDeviceKey();
                if (key != null) {
                    if ((key.DeviceName == fixedDeviceName) || (key.DeviceName == m_ethernetService.CompatibilityCache.ObtainCompatibleMetafileName(fixedDeviceName))) {
                        if (key.SerialNumber == serialNumber) {
                            device = new EthernetDevice(m_ethernetService, key);
                            // Being hidden keeps the device out of GetObjectData while it exists
                            // only for logging.
                            device.IsHidden = true;
                            device.IsUsedAsSecondaryLogger = true;

                            // Goes through Add(EthernetDevice), so the telemetry registration
                            // happens through the change notification.
                            Add(device);
                        }
                        else {
                            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_logSource, "Device found at correct address, but wrong serial number");
                        }
                    }
                    else {
                        DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_logSource, "Device found at correct address, but wrong device name");
                    }
                }
                else {
                    DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Secondary device not found");
                }
            }
            else {
                device.IsUsedAsSecondaryLogger = true;
            }

            return device;
        }

        /// <summary>
        /// A hidden device exists only for logging, whether it was created hidden above or hidden
        /// by Remove, so it is removed and disposed. A visible device just loses the flag and
        /// stays. base.Remove reaches RemoveItem, which also drops discovery devices from
        /// discovery.
        /// </summary>
        internal void RemoveSecondaryLogger(EthernetDevice device)
        {
            if (device.IsHidden) {
                base.Remove(device);
                device.Dispose();
            }
            else {
                device.IsUsedAsSecondaryLogger = false;
            }
        }

        /// <summary>
        /// Called from OnCollectionChanged for each new item. Only discovery devices get the name
        /// handler, but every device is registered with the telemetry service.
        /// </summary>
        private void HookupDevice(EthernetDevice device)
        {
            if (device.IsDiscoveryDevice) {
                device.DeviceNameChanged += new EventHandler<EventArgs>(device_DeviceNameChanged);
            }
            m_ethernetService.TelemetryService.AddDevice(device);
        }

        private void UnhookDevice(EthernetDevice device)
        {
            if (device.IsDiscoveryDevice) {
                // Unsubscribing with a new delegate instance works because delegate equality
                // compares the target and the method.
                device.DeviceNameChanged -= new EventHandler<EventArgs>(device_DeviceNameChanged);
            }
            m_ethernetService.TelemetryService.RemoveDevice(device);
        }

        /// <summary>
        /// When a discovery device's name changes to match a telemetry device with the same serial
        /// number, that telemetry device is removed and disposed, leaving the discovery device as
        /// the only entry. RemoveAt runs RemoveItem, so the removed device is unhooked.
        /// </summary>
        void device_DeviceNameChanged(object sender, EventArgs e)
        {
            EthernetDevice device = sender as EthernetDevice;
            if (device != null && device.IsDiscoveryDevice) {
                int oldItemIndex = Items.Find(d => {
                    return !d.IsDiscoveryDevice 
                        && d.DeviceName == device.DeviceName
                        && (d.SerialNumber == device.SerialNumber);
                });

                if (oldItemIndex >= 0)
                {
                    EthernetDevice oldItem = Items[oldItemIndex];
                    RemoveAt(oldItemIndex);
                    oldItem.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes a header line, then one debug line per device.
        /// </summary>
        internal void DumpDevices()
        {
            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Existing Devices:");
            DumpDevices(this);
        }

        private void DumpDevices(IEnumerable<EthernetDevice> devices)
        {
            foreach (var d in devices)
            {
                var diagKey = d.Key;
                // Each line gives the key fields plus connection, visibility, kind (discovery or
                // telemetry) and state.
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Existing device (Device Name: '{0}', Metadata Name: '{1}', Metafile Name: '{2}', Project Name: '{3}', #{4}, {5} {6} {7}, {8})", diagKey.DeviceName, diagKey.MetadataName, diagKey.MetafileName, diagKey.ProjectName, diagKey.SerialNumber, d.IsConnected ? "Connected" : "Disconnected", d.IsHidden ? "Hidden" : "Visible", d.IsDiscoveryDevice ? "Discovery" : "Telemetry", d.State);
            }
        }

        /// <summary>
        /// Counts the devices matching the name (or its compatible metafile name) and the serial
        /// number, then logs and dumps them whenever the count is not exactly one, including zero.
        /// For example, two matches log "Found 2 duplicate devices" followed by two device lines.
        /// The collection is not changed.
        /// </summary>
        internal void CheckForDuplicates(string fixedDeviceName, int serialNumber)
        {
            var found = this.Where<EthernetDevice>(d => {
                if (d.Key != null) {
                    if ((d.Key.DeviceName == fixedDeviceName) || (d.Key.DeviceName == m_ethernetService.CompatibilityCache.ObtainCompatibleMetafileName(fixedDeviceName))) {
                        return d.SerialNumber == serialNumber;
                    }
                }
                return false;
            }).ToList();

            int count = found.Count();
            if (count != 1) {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Found {0} duplicate devices", count);
                DumpDevices(found);
            }
        }

        /// <summary>
        /// Only logs whether the given instance is still among the items; nothing is returned or
        /// altered.
        /// </summary>
        internal void CheckInstance(IDevice device)
        {
            if (this.Items.Contains(device)) {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Validated device instance still exists: {0}, #{1}", device.DeviceName, device.SerialNumber);
            }
            else {
                DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource, "Device instance has been swapped for: {0}, #{1}", device.DeviceName, device.SerialNumber);
            }
        }

        #endregion Public Methods (7)

        #region Protected Methods (7)

        /// <summary>
        /// A null item throws; otherwise the key is the device's own Key.
        /// </summary>
        protected override DeviceKey GetKeyForItem(EthernetDevice item)
        {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            return item.Key;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// The base insert runs first, so the notification reports the final index, and its
        /// NewItems triggers HookupDevice.
        /// </summary>
        protected override void InsertItem(int index, EthernetDevice item)
        {
            base.InsertItem(index, item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        /// <summary>
        /// The item is read before removal because the index would afterwards point at another
        /// element. Discovery devices are also removed from discovery, using their key converted to
        /// device info and their network address.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            EthernetDevice item = this[index];
            if (item.IsDiscoveryDevice) {
                m_ethernetService.Discovery.Remove(item.Key.ToDeviceInfo(), item.NetworkAddress);
            }

            base.RemoveItem(index);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        protected override void SetItem(int index, EthernetDevice item)
        {
            // The original is captured before it is overwritten, so the Replace notification can
            // unhook it while hooking the new item.
            EthernetDevice original = this[index];

            base.SetItem(index, item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, original, index));
        }

        #endregion Protected Methods (7)

        /// <summary>
        /// Works on a snapshot so the loop does not enumerate the live collection. All devices are
        /// disposed before Clear raises Reset.
        /// </summary>
        internal void CleanUp()
        {
            var devices = this.ToList<EthernetDevice>();
            foreach (var device in devices) {
                device.Dispose();
            }

            Clear();
        }

        #region Events and Handlers (2)

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Old items are unhooked and new ones hooked before subscribers are called, so handlers
        /// see the telemetry registrations already updated. Every item in the arguments is cast to
        /// EthernetDevice.
        /// </summary>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args == null) {
                throw new ArgumentNullException("args");
            }

            if (args.OldItems != null) {
                foreach (EthernetDevice device in args.OldItems) {
                    UnhookDevice(device);
                }
            }
            if (args.NewItems != null) {
                foreach (EthernetDevice device in args.NewItems) {
                    HookupDevice(device);
                }
            }

            if (CollectionChanged != null) {
                CollectionChanged(this, args);
            }
        }

        #endregion Events and Handlers (2)

        #region IList Members

        /// <summary>
        /// Yields each EthernetDevice as an IDevice.
        /// </summary>
        IEnumerator<IDevice> IEnumerable<IDevice>.GetEnumerator()
        {
            foreach (var device in this)
            {
                yield return device;
            }
        }

        int IList<IDevice>.IndexOf(IDevice item)
        {
            EthernetDevice ethDevice = item as EthernetDevice;
            // A null item gives -1.
            return (item != null) ? base.IndexOf(ethDevice) : -1;
        }

        /// <summary>
        /// The IDevice view is read-only: Insert, RemoveAt, the indexer setter, Add, Clear and
        /// Remove all throw NotSupportedException.
        /// </summary>
        void IList<IDevice>.Insert(int index, IDevice item)
        {
            throw new NotSupportedException();
        }

        void IList<IDevice>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        IDevice IList<IDevice>.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection Members

        void ICollection<IDevice>.Add(IDevice item)
        {
            throw new NotSupportedException();
        }

        void ICollection<IDevice>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<IDevice>.Contains(IDevice item)
        {
            EthernetDevice ethDevice = item as EthernetDevice;
            // An item that is not an EthernetDevice is reported as absent.
            return (ethDevice != null) ? base.Contains(ethDevice) : false;
        }

        /// <summary>
        /// Checks run in order: null array, negative index, multidimensional array, then room. With
        /// Count 3, arrayIndex 2 and length 4, the sum 5 exceeds 4 and it throws.
        /// </summary>
        void ICollection<IDevice>.CopyTo(IDevice[] array, int arrayIndex)
        {
            if (array == null) {
                throw new ArgumentNullException("array");
            }
            if (arrayIndex < 0) {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }
            if (array.Rank != 1) {
                throw new ArgumentException("Array is multidimensional", "array");
            }
            if ((arrayIndex + Count) > array.Length) {
                throw new ArgumentException("Not enough space for copy", "array");
            }

            foreach (EthernetDevice device in this) {
                array[arrayIndex] = device;
                ++arrayIndex;
            }
        }

        int ICollection<IDevice>.Count
        {
            get { return Count; }
        }

        /// <summary>
        /// Read-only applies only to this interface view; the class's own Add, Remove and Replace
        /// still change the collection.
        /// </summary>
        bool ICollection<IDevice>.IsReadOnly
        {
            get { return true; }
        }

        bool ICollection<IDevice>.Remove(IDevice item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns the base EthernetDevice enumerator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}

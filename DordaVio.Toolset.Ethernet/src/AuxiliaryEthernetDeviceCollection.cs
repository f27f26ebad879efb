using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Discovery;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// A collection of <see cref="IAuxiliaryDevice"/>s accessible on an Ethernet network.
    /// </summary>
    [Serializable()]
    public class AuxiliaryEthernetDeviceCollection : IEnumerable<IAuxiliaryDevice>, INotifyCollectionChanged, ISerializable
    {
        #region Fields

        /// <summary>
        /// Keys are matched with AuxiliaryDeviceKeyEqualityComparer.Instance rather than the key
        /// type's own equality, so whether two keys count as one device is decided by that
        /// comparer.
        /// </summary>
        private readonly Dictionary<AuxiliaryDeviceKey, AuxiliaryEthernetDevice> m_devices = new Dictionary<AuxiliaryDeviceKey, AuxiliaryEthernetDevice>(AuxiliaryDeviceKeyEqualityComparer.Instance);
        private readonly EthernetDiscovery m_ethernetDiscovery;
        private readonly IDeviceCategoryCache m_deviceCategoryCache;

        // Serialization Fields
        private const string s_deviceSerializationKeyPrefix = "Device_";
        private const string s_countSerializationKey = "Count";
        private const string s_versionSerializationKey = "Version";
        /// <summary>
        /// Deserialization rejects any stored version greater than this value and accepts this
        /// value and lower ones, so raising it means the constructor must still read every older
        /// layout.
        /// </summary>
        private const int s_persistenceVersion = 1; // Note: All versions must be handled in the *ObjectData* methods

        #endregion

        #region Initialisation

        /// <summary>
        /// Initializes a new instance of the <see cref="AuxiliaryEthernetDeviceCollection"/> class.
        /// </summary>
        /// <param name="ethernetDiscovery">A <see cref="EthernetDiscovery"/> responsible for discovering devices on the network.</param>
        /// <param name="deviceCategoryCache">A <see cref="IDeviceCategoryCache"/> containing details of each device category.</param>
        /// <exception cref="ArgumentNullException"><paramref name="ethernetDiscovery"/> is <see langword="null"/>.</exception>
        internal AuxiliaryEthernetDeviceCollection(EthernetDiscovery ethernetDiscovery, IDeviceCategoryCache deviceCategoryCache)
        {
            // Check Arguments
            if (ethernetDiscovery == null)
                throw new ArgumentNullException("ethernetDiscovery");

            m_ethernetDiscovery = ethernetDiscovery;
            m_deviceCategoryCache = deviceCategoryCache;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuxiliaryEthernetDeviceCollection"/> class.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> object containg the serialized data.</param>
        /// <param name="context">The <see cref="StreamingContext"/> for the object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is <see langword="null"/>.</exception>
        /// <exception cref="SerializationException"><paramref name="info"/> contains an unknown serialized version.</exception>
        protected AuxiliaryEthernetDeviceCollection(SerializationInfo info, StreamingContext context)
        {
            // Check Arguments
            if (info == null)
                throw new ArgumentNullException("info");

            // Data written by a newer build is refused here, before any device is read, instead of
            // being partly restored.
            if (info.GetInt32(s_versionSerializationKey) > s_persistenceVersion)
                throw new SerializationException("The version of persisted data is not understood.");

            // Restore State
            EthernetServiceDeserializationContext deserializationContext = (EthernetServiceDeserializationContext)context.Context;

            // The cast above assumes the streaming context carries an
            // EthernetServiceDeserializationContext; any other context object makes the cast
            // throw. The category cache is not restored on this path, so it stays null after
            // deserialization.
            m_ethernetDiscovery = deserializationContext.Service.Discovery;

            // Count is stored after the devices when saving, but it is read by key here, so the
            // order in which the values were written does not matter.
            int count = info.GetInt32(s_countSerializationKey);

            for (int i = 0; i < count; i++)
            {
                // Devices are read back as "Device_0", "Device_1" and so on up to Count - 1, the
                // same names GetObjectData writes. For example, three devices give Device_0,
                // Device_1 and Device_2 with Count 3.
                Add((AuxiliaryEthernetDevice)info.GetValue(s_deviceSerializationKeyPrefix + i.ToString(CultureInfo.InvariantCulture), typeof(AuxiliaryEthernetDevice)));
            }
        }

        #endregion

        #region Finalisation

        /// <summary>
        /// Populates a <see cref="SerializationInfo"/> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
        /// <param name="context">The destination for this serialization.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is <see langword="null"/>.</exception>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Check Arguments
            if (info == null)
                throw new ArgumentNullException("info");

            // Ensure that we persist in the *latest* version
            info.AddValue(s_versionSerializationKey, s_persistenceVersion);

            // Save State
            int count = 0;
            // The index used in the key comes from a running counter, not from the dictionary, so
            // saved names are always consecutive from zero.
            foreach (AuxiliaryEthernetDevice device in m_devices.Values)
            {
                // Invariant culture keeps the numeric suffix the same on every machine, so data
                // saved under one locale can be read under another.
                info.AddValue(s_deviceSerializationKeyPrefix + count.ToString(CultureInfo.InvariantCulture), device);
                count++;
            }

            // Count is written last because it is only known once the loop ends. With an empty
            // collection it is 0 and no Device_ entries are written.
            info.AddValue(s_countSerializationKey, count);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        internal void CleanUp()
        {
            // A single Remove notification lists every device. It is sent before the dictionary is
            // cleared, so handlers can still see the devices, and no event is raised when the
            // collection is already empty.
            if (m_devices.Any())
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, m_devices.Values.ToArray()));

            m_devices.Clear();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a Ethernet device.
        /// </summary>
        /// <param name="key">The <see cref="AuxiliaryDeviceKey"/> of the device to add.</param>
        public void Add(AuxiliaryDeviceKey key)
        {
            // Adding a key that is already present is a silent no-op, so no duplicate Add event is
            // raised.
            if (!m_devices.ContainsKey(key))
            {
                // The discovery must already hold a presence context for this key, because
                // context.Details is used next with no null check.
                IAuxiliaryDevicePresenceContext context = m_ethernetDiscovery.GetContext(key.ToDeviceInfo());

                AuxiliaryEthernetDevice device = new AuxiliaryEthernetDevice(key, context.Details, m_deviceCategoryCache);

                m_devices.Add(key, device);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, device));
            }
        }

        /// <summary>
        /// Adds a Ethernet device.
        /// </summary>
        /// <param name="device">The <see cref="AuxiliaryEthernetDevice"/> to add.</param>
        private void Add(AuxiliaryEthernetDevice device)
        {
            // Devices restored during deserialization go through this overload, and duplicates
            // among them are dropped.
            if (!m_devices.ContainsKey(device.Key))
            {
                m_devices.Add(device.Key, device);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, device));
            }
        }

        /// <summary>
        /// Removes an Ethernet device.
        /// </summary>
        /// <param name="device">The <see cref="IAuxiliaryDevice"/> representing the device to remove.</param>
        /// <param name="canDispose">Indicates whether or not the device can be immediately disposed.</param>
        /// <returns>A value indicating whether the device was removed or not.</returns>
        public bool Remove(IAuxiliaryDevice device, out bool canDispose)
        {
            return Remove(device.Key, out canDispose);
        }

        /// <summary>
        /// Removes an Ethernet device.
        /// </summary>
        /// <param name="key">The <see cref="AuxiliaryDeviceKey"/> describing the device to remove.</param>
        /// <param name="canDispose">Indicates whether or not the device can be immediately disposed.</param>
        /// <returns>A value indicating whether the device was removed or not.</returns>
        public bool Remove(AuxiliaryDeviceKey key, out bool canDispose)
        {
            // canDispose stays true when the key is unknown or the device is removed. It turns
            // false only when a device expecting a reset is kept.
            bool removed = false;
            canDispose = true;
            AuxiliaryEthernetDevice device;
            
            if (m_devices.TryGetValue(key, out device))
            {
                // A device waiting for a reset is kept so that it can reappear once the reset
                // finishes. The caller is then told through canDispose not to dispose of it.
                if (!device.IsExpectingReset)
                {
                    removed = true;
                    // The device is removed from discovery before it leaves the dictionary, while
                    // its network address can still be read from the device.
                    m_ethernetDiscovery.Remove(key.ToDeviceInfo(), device.NetworkAddress);

                    m_devices.Remove(key);
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, device));
                }
                else
                {
                    canDispose = false;
                }
            }

            return removed;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A <see cref="IEnumerator&lt;IAuxiliaryDevice&gt;"/> object that can be used to iterate through the collection.</returns>
        public IEnumerator<IAuxiliaryDevice> GetEnumerator()
        {
            // The enumerator walks the live dictionary, so adding or removing devices while
            // enumerating throws on the next step.
            foreach (AuxiliaryEthernetDevice device in m_devices.Values)
            {
                yield return device;
            }
        }

        #region Non-Public API

        /// <summary>
        /// Raises the <see cref="INotifyCollectionChanged.CollectionChanged"/> event.
        /// </summary>
        /// <param name="args">A <see cref="NotifyCollectionChangedEventArgs"/> containing data for the event.</param>
        /// <exception cref="ArgumentNullException"><paramref name="args"/> is <see langword="null"/>.</exception>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            // Check Arguments
            if (args == null)
                throw new ArgumentNullException("args");

            // Raise the Event
            if (CollectionChanged != null)
                CollectionChanged(this, args);
        }

        #endregion

        #endregion

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Occurs when the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="IEnumerator"/> object that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator passes straight through to the generic one, so both
            // produce the same sequence.
            return GetEnumerator();
        }

        #endregion
    }
}

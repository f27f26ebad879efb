/*
 * Restores a saved set of discovered devices from serialized data, splitting them into main
 * devices and auxiliary devices, each mapped from an identifying info object to its presence
 * context. It is read-only: GetObjectData throws NotSupportedException, and the two getters return
 * list copies so callers cannot alter the dictionaries. Main devices whose details are missing or
 * of an unknown persistence version are dropped while loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Discovery;
using DordaVio.Toolset.Ethernet.Discovery;
using SerializationInfo = System.Runtime.Serialization.SerializationInfo;
using StreamingContext = System.Runtime.Serialization.StreamingContext;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    [Serializable]
    internal class EthernetDiscovery : System.Runtime.Serialization.ISerializable
    {
        private readonly Dictionary<DeviceInfo, ILegacyDevicePresenceContext> m_devicePresenceContexts = new Dictionary<DeviceInfo, ILegacyDevicePresenceContext>();
        private readonly Dictionary<AuxiliaryDeviceInfo, ILegacyAuxiliaryDevicePresenceContext> m_auxiliaryDevicePresenceContexts = new Dictionary<AuxiliaryDeviceInfo, ILegacyAuxiliaryDevicePresenceContext>();

        private const string s_countSerializationKey        = "Count";
        /// <summary>
        /// Entry n is stored as the pair DeviceKey_n and DetailsKey_n, for n from 0 to Count - 1.
        /// </summary>
        private const string s_deviceKeySerializationKeyFormat   = "DeviceKey_{0}";
        private const string s_detailsKeySerializationKeyFormat  = "DetailsKey_{0}";

        private EthernetDiscovery(SerializationInfo info, StreamingContext context)
        {
            int count = info.GetInt32(s_countSerializationKey);

            for (int n = 0; n < count; n++)
            {
                string deviceKeyKey = string.Format(CultureInfo.InvariantCulture, s_deviceKeySerializationKeyFormat, n);
                string detailsKey = string.Format(CultureInfo.InvariantCulture, s_detailsKeySerializationKeyFormat, n);

                IBaseDeviceKey baseKey = (IBaseDeviceKey)info.GetValue(deviceKeyKey, typeof(IBaseDeviceKey));

                // The key type decides how the paired details are read: auxiliary keys go with
                // AncillaryDevicePresenceDetails, all others with DevicePresenceDetails.
                if (baseKey is AuxiliaryDeviceKey auxiliaryKey)
                {
                    AncillaryDevicePresenceDetails details = (AncillaryDevicePresenceDetails)info.GetValue(detailsKey, typeof(AncillaryDevicePresenceDetails));
                    // Add throws ArgumentException if two entries produce equal
                    // AuxiliaryDeviceInfo keys, which aborts the whole deserialization.
                    m_auxiliaryDevicePresenceContexts.Add(new AuxiliaryDeviceInfo(auxiliaryKey.DeviceName, auxiliaryKey.IsLittleEndian, auxiliaryKey.SerialNumber, auxiliaryKey.Id), new AuxiliaryDevicePresenceContext(details));
                }
                else
                {
                    DevicePresenceDetails details = (DevicePresenceDetails)info.GetValue(detailsKey, typeof(DevicePresenceDetails));
                    if (details != null && details.HasKnownPersistenceVersion)
                    {
                        // Any non-auxiliary key with usable details must be a DeviceKey, or this
                        // cast throws InvalidCastException.
                        DeviceKey key = (DeviceKey)baseKey;
                        m_devicePresenceContexts.Add(new DeviceInfo(key.MetafileName, key.DiscoveredVariant, key.SerialNumber, key.IsLittleEndian), new DevicePresenceContext(details));
                    }
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<KeyValuePair<DeviceInfo, ILegacyDevicePresenceContext>> GetDeviceContexts()
        {
            // A new list on each call, so callers cannot modify the stored dictionary through it.
            return m_devicePresenceContexts.ToList();
        }

        public IEnumerable<KeyValuePair<AuxiliaryDeviceInfo, ILegacyAuxiliaryDevicePresenceContext>> GetAuxiliaryDeviceContexts()
        {
            return m_auxiliaryDevicePresenceContexts.ToList();
        }
    }
}

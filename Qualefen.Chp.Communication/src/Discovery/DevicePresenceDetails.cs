/*
 * Holds what discovery learned about one device: its address, connectivity end point, the local
 * address used to reach it, name, metafile identity and ancillary devices, and persists this
 * through ISerializable with a version number. Writing always produces the current format; reading
 * accepts versions 1 through 6, adding fields step by step as the stored version rises, and marks
 * other data as version 0 with most properties left unset. Callers check
 * HasKnownPersistenceVersion after loading. DeepClone reuses this round trip, while
 * MemberwiseCloneWithNewLocalIPAddress gives a shallow copy differing only in the local address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Qualefen.Chp.Communication.Discovery
{
    [Serializable]
    public class DevicePresenceDetails : ISerializable
    {
        #region Fields

        /// <summary>
        /// The current version for new objects, the stored version after loading, or 0 when the
        /// stored data could not be used.
        /// </summary>
        private readonly int m_persistenceVersion;

        private const string s_ipAddressSerializationKey = "IPAddress";
        private const string s_localIpAddressSerializationKey = "LocalIPAddress";
        private const string s_connectivityPortSerializationKey = "ConnectivityPort";
        private const string s_deviceNameSerializationKey = "DeviceName";
        private const string s_metafileNameSerializationKey = "MetafileName";
        private const string s_metafileVersionSerializationKey = "MetafileVersion";
        private const string s_persistenceVersionSerializationKey = "Version";

        private const string s_deviceNameMayDiscoverAsEmptySerializationKey = "DeviceNameMayDiscoverAsEmpty";
        private const string s_ancillaryDeviceCountSerializationKey = "AncillaryDeviceCount";
        /// <summary>
        /// Each format takes a zero-based index, giving one key per ancillary device. The name and
        /// address formats are only read, for version 4 data; the info format is read for version 5
        /// and up and is the only one written.
        /// </summary>
        private const string s_ancillaryDeviceNameSerializationKeyFormat = "AncillaryDeviceName_{0}";
        private const string s_ancillaryDeviceAddressSerializationKeyFormat = "AncillaryDeviceAddress_{0}";
        private const string s_ancillaryDeviceInfoSerializationKeyFormat = "AncillaryDeviceInfo_{0}";

        /// <summary>
        /// Raising this needs a matching branch in the deserialization constructor, because
        /// HasKnownPersistenceVersion accepts every value up to it.
        /// </summary>
        private const int s_currentVersion = 6;

        /// <summary>
        /// Port and byte order given to ancillaries loaded from version 4 data, which stored only a
        /// name and an address.
        /// </summary>
        private const int s_legacyPersistenceAncillaryOSPort = 50010;
        private const bool s_legacyPersistenceAncillaryIsLittleEndian = false;

        #endregion // Fields

        #region Constructors

        internal DevicePresenceDetails(IPAddress address, int connectivityPort, string deviceName, string metafileName, int metafileVersion, IPAddress localAddress)
        {
            if (address == null) throw new ArgumentNullException("address");
            if (metafileName == null) throw new ArgumentNullException("metafileName");
            if (deviceName == null) throw new ArgumentNullException("deviceName");
            if (localAddress == null) throw new ArgumentNullException("localAddress");

            DeviceName = deviceName;
            IPAddress = address;
            Ancillaries = new Dictionary<string, EthernetDeviceContextInfo>();
            LocalIPAddress = localAddress;
            // IPEndPoint rejects a port outside 0 to 65535 with ArgumentOutOfRangeException.
            ConnectivityEndPoint = new IPEndPoint(address, connectivityPort);
            MetafileName = metafileName;
            MetafileVersion = metafileVersion;

            m_persistenceVersion = s_currentVersion;
        }

        #endregion // Constructors

        #region ISerializable Members

        protected DevicePresenceDetails(SerializationInfo info, StreamingContext context)
        {
            // Created first so Ancillaries is never null, even when loading stops early.
            Ancillaries = new Dictionary<string,EthernetDeviceContextInfo>();

            // The current format writes at least nine values, so three or fewer cannot be a
            // versioned record; it is marked unknown without reading anything.
            if (info.MemberCount <= 3)
            {
                m_persistenceVersion = 0;

                return;
            }

            m_persistenceVersion = info.GetInt32(s_persistenceVersionSerializationKey);
            if (HasKnownPersistenceVersion)
            {
                IPAddress = (IPAddress)info.GetValue(s_ipAddressSerializationKey, typeof(IPAddress));
                // Without an address the record is unusable, so it is downgraded to version 0 and
                // the remaining fields stay unset.
                if (IPAddress == null) { m_persistenceVersion = 0; return; }
                ConnectivityEndPoint = new IPEndPoint(
                    IPAddress,
                    info.GetInt32(s_connectivityPortSerializationKey));
                DeviceName = info.GetString(s_deviceNameSerializationKey);
                MetafileName = info.GetString(s_metafileNameSerializationKey);
                MetafileVersion = info.GetInt32(s_metafileVersionSerializationKey);
                // Each nested level reads the fields a newer version added. Example: version 3
                // reads the local address and the flag but no ancillaries; version 4 reads name
                // and address pairs; versions 5 and 6 read whole EthernetDeviceContextInfo
                // objects.
                if (m_persistenceVersion > 1)
                {
                    LocalIPAddress = (IPAddress)info.GetValue(s_localIpAddressSerializationKey, typeof(IPAddress));
                    if (m_persistenceVersion > 2)
                    {
                        DeviceNameMayDiscoverAsEmpty = info.GetBoolean(s_deviceNameMayDiscoverAsEmptySerializationKey);

                        if (m_persistenceVersion > 3)
                        {
                            int ancillaryDeviceCount = info.GetInt32(s_ancillaryDeviceCountSerializationKey);
                            for (int i = 0; i < ancillaryDeviceCount; ++i)
                            {
                                EthernetDeviceContextInfo ancillaryInfo;
                                if (m_persistenceVersion > 4)
                                {
                                    ancillaryInfo = (EthernetDeviceContextInfo)info.GetValue(
                                        string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceInfoSerializationKeyFormat, i),
                                        typeof(EthernetDeviceContextInfo));
                                }
                                else
                                {
                                    string name = info.GetString(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceNameSerializationKeyFormat, i));
                                    IPAddress address = (IPAddress)info.GetValue(
                                        string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceAddressSerializationKeyFormat, i),
                                        typeof(IPAddress));

                                    ancillaryInfo = new EthernetDeviceContextInfo(name, address, s_legacyPersistenceAncillaryOSPort, s_legacyPersistenceAncillaryIsLittleEndian);
                                }

                                // Indexing by name means a later entry with the same name replaces
                                // an earlier one.
                                this.Ancillaries[ancillaryInfo.Name] = ancillaryInfo;
                            }
                        }
                    }
                }
                else
                {
                    // only serialized IP address, so are talking with a legacy device
                    LocalIPAddress = IPAddress.None;
                }
            }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) { throw new ArgumentNullException("info"); }

            // A missing end point is written as port 0, IPEndPoint.MinPort.
            info.AddValue(s_connectivityPortSerializationKey, ConnectivityEndPoint != null ? ConnectivityEndPoint.Port : IPEndPoint.MinPort);
            info.AddValue(s_ipAddressSerializationKey, IPAddress);
            info.AddValue(s_localIpAddressSerializationKey, LocalIPAddress);
            info.AddValue(s_deviceNameSerializationKey, DeviceName);
            info.AddValue(s_metafileNameSerializationKey, MetafileName);
            info.AddValue(s_metafileVersionSerializationKey, MetafileVersion);
            // Always the current version, not m_persistenceVersion, so saving a loaded record
            // rewrites it in the current layout.
            info.AddValue(s_persistenceVersionSerializationKey, s_currentVersion);
            info.AddValue(s_deviceNameMayDiscoverAsEmptySerializationKey, DeviceNameMayDiscoverAsEmpty);
            info.AddValue(s_ancillaryDeviceCountSerializationKey, this.Ancillaries.Count);
            int i = 0;
            // Indexes run 0 to Count - 1 in the dictionary's enumeration order, matching the count
            // written above so the reading loop finds every key.
            foreach (var kvp in this.Ancillaries)
            {
                string key = string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceInfoSerializationKeyFormat, i);
                info.AddValue(key, kvp.Value);
                ++i;
            }
        }

        #endregion // ISerializable Members

        #region DevicePresenceDetails Members

        public DevicePresenceDetails DeepClone()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The copy is rebuilt by the deserialization constructor, so it shares no objects
                // with the original; a record at version 0 with no address comes back still at
                // version 0.
                BinaryFormatter serializer = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Persistence));
                serializer.Serialize(stream, this);
                stream.Position = 0;
                return (DevicePresenceDetails)serializer.Deserialize(stream);
            }
        }

        internal DevicePresenceDetails MemberwiseCloneWithNewLocalIPAddress(IPAddress address)
        {
            // MemberwiseClone copies fields shallowly, so both objects share one Ancillaries
            // dictionary and keep the same persistence version.
            var worker = (DevicePresenceDetails)this.MemberwiseClone();
            worker.LocalIPAddress = address;
            return worker;
        }

        #endregion // DevicePresenceDetails Members

        #region Properties

        /// <summary>Gets the IP address of the device.</summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>Gets ancillary devices connected to the primary device.</summary>
        public Dictionary<string /* device name */, EthernetDeviceContextInfo> Ancillaries { get; private set; }

        /// <summary>Gets the IP address of the local via which the device can be reached.</summary>
        public IPAddress LocalIPAddress { get; private set; }

        /// <summary>Gets the network and port for connecting to the presence server to get metafiles.</summary>
        public IPEndPoint ConnectivityEndPoint { get; private set; }

        /// <summary>Gets the device name.</summary>
        /// <remarks>There are some devicees that respond to a $VNAM request with a blank name.</remarks>
        public string DeviceName { get; private set; }

        /// <summary>Gets the version of the device metafile.</summary>
        public int MetafileVersion { get; private set; }

        /// <summary>Gets the name of the device metafile.</summary>
        /// <remarks>An optional element on the discovery response, so may be missing.</remarks>
        public string MetafileName { get; private set; }

        /// <summary>
        /// True for versions 1 through 6; false for 0, which marks unusable or too-short data, and
        /// for versions newer than this code.
        /// </summary>
        public bool HasKnownPersistenceVersion
        {
            get
            {
                return m_persistenceVersion > 0 && m_persistenceVersion <= s_currentVersion;
            }
        }

        /// <summary>Gets or sets whether the discovery name search nor $VNAM may return a blank name.</summary>
        public Boolean DeviceNameMayDiscoverAsEmpty { get; set; }

        #endregion // Properties
    }
}

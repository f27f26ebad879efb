/*
 * Rebuilds a device's saved presence details from serialized data written in one of several
 * persistence versions; it can only be read, since GetObjectData throws NotSupportedException. The
 * constructor reads fields step by step, each higher version adding keys on top of the previous
 * ones, and records the version so HasKnownPersistenceVersion tells callers whether the record was
 * understood. A record it cannot read leaves every property at its default except an empty
 * Ancillaries dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Qualefen.Chp.Communication.Discovery;
using DordaVio.Toolset.Metadata;
using SerializationInfo = System.Runtime.Serialization.SerializationInfo;
using StreamingContext = System.Runtime.Serialization.StreamingContext;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    [Serializable]
    internal class DevicePresenceDetails : System.Runtime.Serialization.ISerializable, ILegacyDevicePresenceDetails
    {
        /// <summary>
        /// Version read from the record, forced to 0 when the record is too small or has no IP
        /// address; 0 and anything above s_currentVersion count as unknown.
        /// </summary>
        private readonly int m_persistenceVersion;

        private const string s_ipAddressSerializationKey                        = "IPAddress";
        private const string s_localIpAddressSerializationKey                   = "LocalIPAddress";
        private const string s_connectivityPortSerializationKey                 = "ConnectivityPort";
        private const string s_deviceNameSerializationKey                       = "DeviceName";
        private const string s_metafileNameSerializationKey                     = "MetafileName";
        private const string s_metafileVersionSerializationKey                  = "MetafileVersion";
        private const string s_persistenceVersionSerializationKey               = "Version";
        private const string s_deviceNameMayDiscoverAsEmptySerializationKey     = "DeviceNameMayDiscoverAsEmpty";
        private const string s_ancillaryDeviceCountSerializationKey             = "AncillaryDeviceCount";
        /// <summary>
        /// Per-ancillary keys are numbered from 0, e.g. AncillaryDeviceName_0 and
        /// AncillaryDeviceName_1 for a count of 2.
        /// </summary>
        private const string s_ancillaryDeviceNameSerializationKeyFormat        = "AncillaryDeviceName_{0}";
        private const string s_ancillaryDeviceAddressSerializationKeyFormat     = "AncillaryDeviceAddress_{0}";
        private const string s_ancillaryDeviceInfoSerializationKeyFormat        = "AncillaryDeviceInfo_{0}";

        private const int s_currentVersion = 6;

        /// <summary>
        /// Fixed port and byte order given to ancillaries read from version 4 records, which store
        /// only a name and an address.
        /// </summary>
        private const int s_legacyPersistenceAncillaryOSPort = 50010;
        private const bool s_legacyPersistenceAncillaryIsLittleEndian = false;

        protected DevicePresenceDetails(SerializationInfo info, StreamingContext context)
        {
            // Created first so it is non-null even when the record is rejected below.
            Ancillaries = new Dictionary<string, ILegacyMetadataDeviceContextDeviceInfo>();
            // A record with three or fewer members is treated as version 0 without reading any
            // value.
            if (info.MemberCount <= 3)
            {
                m_persistenceVersion = 0;
                return;
            }

            m_persistenceVersion = info.GetInt32(s_persistenceVersionSerializationKey);

            // Versions above 6 are not read at all, leaving every property but Ancillaries at its
            // default.
            if (HasKnownPersistenceVersion)
            {
                IPAddress = (IPAddress)info.GetValue(s_ipAddressSerializationKey, typeof(IPAddress));
                // A missing address invalidates the whole record, so it is marked unknown before
                // the endpoint is built from it.
                if (IPAddress == null)
                {
                    m_persistenceVersion = 0;
                    return;
                }

                ConnectivityEndPoint = new IPEndPoint(IPAddress, info.GetInt32(s_connectivityPortSerializationKey));
                DeviceName = info.GetString(s_deviceNameSerializationKey);
                MetafileName = info.GetString(s_metafileNameSerializationKey);
                MetafileVersion = info.GetInt32(s_metafileVersionSerializationKey);

                // Each nested block adds the keys of the next version: 2 adds the local address, 3
                // the empty-name flag, 4 the ancillaries.
                if (m_persistenceVersion > 1)
                {
                    LocalIPAddress = (IPAddress)info.GetValue(s_localIpAddressSerializationKey, typeof(IPAddress));

                    if (m_persistenceVersion > 2)
                    {
                        DeviceNameMayDiscoverAsEmpty = info.GetBoolean(s_deviceNameMayDiscoverAsEmptySerializationKey);

                        if (m_persistenceVersion > 3)
                        {
                            int ancillaryCount = info.GetInt32(s_ancillaryDeviceCountSerializationKey);
                            // For version 5 with a count of 2 this reads AncillaryDeviceInfo_0 and
                            // AncillaryDeviceInfo_1 as whole objects; a version 4 record instead
                            // reads a name and an address for each index.
                            for (int n = 0; n < ancillaryCount; n++)
                            {
                                MetadataDeviceContextDeviceInfo d;
                                if (m_persistenceVersion > 4)
                                {
                                    d = (MetadataDeviceContextDeviceInfo)info.GetValue(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceInfoSerializationKeyFormat, n), typeof(MetadataDeviceContextDeviceInfo));
                                }
                                else
                                {
                                    string name = info.GetString(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceNameSerializationKeyFormat, n));
                                    IPAddress address = (IPAddress)info.GetValue(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceAddressSerializationKeyFormat, n), typeof(IPAddress));
                                    d = new MetadataDeviceContextDeviceInfo(name, address, s_legacyPersistenceAncillaryOSPort, s_legacyPersistenceAncillaryIsLittleEndian);
                                }
                                // Keyed by name, so a later ancillary with the same name replaces
                                // an earlier one.
                                Ancillaries[d.Name] = d;
                            }
                            return;
                        }
                    }
                }
                else
                {
                    // Version 1 records carry no local address key, so LocalIPAddress is set to
                    // IPAddress.None.
                    LocalIPAddress = IPAddress.None;
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }

        public IPAddress IPAddress { get; }
        public Dictionary<string, ILegacyMetadataDeviceContextDeviceInfo> Ancillaries { get; }
        public IPAddress LocalIPAddress { get; }
        public IPEndPoint ConnectivityEndPoint { get; }
        public string DeviceName { get; }
        public int MetafileVersion { get; }
        public string MetafileName { get; }

        /// <summary>
        /// True for versions 1 through 6 whose record passed the address check.
        /// </summary>
        public bool HasKnownPersistenceVersion => m_persistenceVersion > 0 && m_persistenceVersion <= s_currentVersion;

        public bool DeviceNameMayDiscoverAsEmpty { get; }
    }
}

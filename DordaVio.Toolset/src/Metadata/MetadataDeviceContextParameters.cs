/*
 * Holds the devices that a metadata device context talks to, all in one read-only dictionary keyed
 * by device name. The main device sits under the empty-string key beside the ancillaries. The
 * main-device properties and the lookup methods all read that dictionary. Serialization flattens
 * the dictionary into a count and numbered entries, and deserialization rebuilds it by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Metadata
{
    [Serializable]
    public class MetadataDeviceContextParameters : ISerializable
    {
        /// <summary>
        /// The main device's key, the empty string. It can never clash with a lookup, because every
        /// lookup maps a null or empty name to this key.
        /// </summary>
        static readonly string s_mainDevice = string.Empty;
        private const string s_setupIdentifier = nameof(SetupIdentifier);
        private const string s_ancillaryDeviceCount = "AncillaryDeviceCount";
        private const string s_ancillaryDeviceInfoTemplate = "AncillaryDeviceInfo {0}";
        private const string s_source = "MetadataDeviceContextParameters";

        public MetadataDeviceContextParameters(IPEndPoint mainDeviceEndPoint, bool isLittleEndian, Guid setupIdentifier, IEnumerable<MetadataDeviceContextDeviceInfo> ancillaryDevices)
        {
            if (ancillaryDevices == null)
                throw new ArgumentNullException(nameof(ancillaryDevices));

            this.SetupIdentifier = setupIdentifier;
            // ToDictionary throws if two ancillaries share a name or if a name is null.
            var ancillaries = ancillaryDevices.ToDictionary(a => a.Name, a => a);
            // The indexer overwrites any ancillary that is already named with the empty string. A
            // null end point gives a null address and port 0.
            ancillaries[s_mainDevice] = new MetadataDeviceContextDeviceInfo(
                s_mainDevice,
                mainDeviceEndPoint?.Address,
                mainDeviceEndPoint?.Port ?? 0,
                isLittleEndian);
            this.Ancillaries = new ReadOnlyDictionary<string, MetadataDeviceContextDeviceInfo>(ancillaries);
        }

        protected MetadataDeviceContextParameters(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            this.SetupIdentifier = (Guid)info.GetValue(s_setupIdentifier, typeof(Guid));

            Dictionary<string, MetadataDeviceContextDeviceInfo> ancillaries = new Dictionary<string, MetadataDeviceContextDeviceInfo>();
            // The count and the key template must match GetObjectData. For example, a count of 3
            // reads "AncillaryDeviceInfo 0" through "AncillaryDeviceInfo 2".
            int ancillaryCount = info.GetInt32(s_ancillaryDeviceCount);
            for (int c = 0; c < ancillaryCount; c++)
            {
                var ancillary = (MetadataDeviceContextDeviceInfo)info.GetValue(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceInfoTemplate, c), typeof(MetadataDeviceContextDeviceInfo));
                // Add throws if two stored entries share a name.
                ancillaries.Add(ancillary.Name, ancillary);
            }

            this.Ancillaries = new ReadOnlyDictionary<string, MetadataDeviceContextDeviceInfo>(ancillaries);
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            info.AddValue(s_setupIdentifier, this.SetupIdentifier);
            // The count includes the main-device entry, so it survives a round trip like any
            // ancillary.
            info.AddValue(s_ancillaryDeviceCount, this.Ancillaries.Count);
            int c = 0;
            foreach (var ancillary in this.Ancillaries.Values)
            {
                // Entries are numbered 0 to Count-1 in dictionary enumeration order. Only the
                // names matter on reading, so the order is not preserved.
                info.AddValue(string.Format(CultureInfo.InvariantCulture, s_ancillaryDeviceInfoTemplate, c), ancillary);
                ++c;
            }
        }

        /// <summary>
        /// These three properties index the main entry directly and throw KeyNotFoundException if
        /// that entry is absent.
        /// </summary>
        public IPAddress Address
        {
            get { return this.Ancillaries[s_mainDevice].Address; }
        }

        public int OSPort
        {
            get { return this.Ancillaries[s_mainDevice].OSPort; }
        }

        public bool IsLittleEndian
        {
            get { return this.Ancillaries[s_mainDevice].IsLittleEndian; }
        }

        public Guid SetupIdentifier { get; private set; }

        public IDictionary<string, MetadataDeviceContextDeviceInfo> Ancillaries { get; private set; }

        public IPAddress GetAddressForDevice(string device)
        {
            IPAddress result = null;

            // A null or empty name selects the main device.
            if (string.IsNullOrEmpty(device))
                device = s_mainDevice;

            MetadataDeviceContextDeviceInfo ancillary = null;
            if (this.Ancillaries.TryGetValue(device, out ancillary))
            {
                result = ancillary.Address;
            }
            else
            {
                // An unknown name is logged and yields null rather than throwing.
                Diagnostics.Log.Add(Diagnostics.Severity.Slim, s_source, "Ancillary device '{0}' not discovered.", device);
            }

            return result;
        }

        public IPAddress GetAddressForAncillaryDevice(string device)
        {
            // Empty names are rejected too, so this method cannot fall back to the main device.
            if (string.IsNullOrEmpty(device))
                throw new ArgumentNullException(nameof(device));

            return GetAddressForDevice(device);
        }

        public IPEndPoint GetOSEndPointForDevice(string device)
        {
            IPEndPoint result = null;

            if (string.IsNullOrEmpty(device))
                device = s_mainDevice;

            MetadataDeviceContextDeviceInfo ancillary = null;
            if (this.Ancillaries.TryGetValue(device, out ancillary))
            {
                // Uses OSPort; a main device built without an end point has no address, so this gives null.
                if (ancillary.Address != null)
                    result = new IPEndPoint(ancillary.Address, ancillary.OSPort);
            }
            else
            {
                Diagnostics.Log.Add(Diagnostics.Severity.Slim, s_source, "Ancillary device '{0}' not discovered.", device);
            }

            return result;
        }

        public bool IsDeviceLittleEndian(string device)
        {
            // An unknown device yields false, which callers cannot tell apart from a device that
            // is known to be big-endian.
            bool result = false;

            if (string.IsNullOrEmpty(device))
                device = s_mainDevice;

            MetadataDeviceContextDeviceInfo ancillary = null;
            if (this.Ancillaries.TryGetValue(device, out ancillary))
            {
                result = ancillary.IsLittleEndian;
            }
            else
            {
                Diagnostics.Log.Add(Diagnostics.Severity.Slim, s_source, "Ancillary device '{0}' not discovered.", device);
            }

            return result;
        }
    }
}

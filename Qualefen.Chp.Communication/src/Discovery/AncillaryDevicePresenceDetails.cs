#pragma warning disable SA1101 // Prefix local calls with this
using System;
using System.Net;
using System.Runtime.Serialization;
using Qualefen.Chp.Communication.Properties;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Represents discovery information for an ancillary device.
    /// </summary>
    [Serializable]
    public class AncillaryDevicePresenceDetails : ISerializable
    {
        private const string s_versionSerializationKey = "Version";
        private const string s_nameSerializationKey = "Name";
        private const string s_ipAddressSerializationKey = "IPAddress";
        private const string s_associatedDeviceNameSerializationKey = "AssociatedDeviceName";
        private const string s_associatedDeviceSerialNumberSerializationKey = "AssociatedSerialNumber";
        private const string s_localIPAddressSerializationKey = "LocalIPAddress";
        private const string s_osPortSerializationKey = "OSPort";
        private const string s_keepAlivePortSerializationKey = "KeepAlive";
        private const string s_connectToDeviceSerializationKey = "ConnectToDevice";
        private const string s_isLittleEndianSerializationKey = "IsLittleEndian";
        private const string s_isAuxiliarySerializationKey = "IsAuxiliary";
        private const string s_isEcuSerializationKey = "IsEcu";

        // persistenceVersion = serializationVerison + the last obsoleated version number.
        // serializationVersion should incremnt whenever serialization changes without
        // breaking older code that can read the serialized bytes.
        // When the serializationVersion changes to a value not in the list, your code should
        // be written to handle the old and new. if you can't read a old save. Toss an exception 
        private const int s_persistenceVersion = 2;

        /// <summary>
        /// Initializes a new AncillaryDevicePresenceDetails instance.
        /// </summary>
        /// <param name="details">A set of details for a detected device.</param>
        /// <param name="ancillaryRecord">Details from the device discovery response.</param>
        /// <param name="connectToDevice">A value indicating whether the
        /// <see cref="ConnectionManager"/> should establish a connection to this device.</param>
        /// <param name="isLittleEndian">A value indicating whether the device supports
        /// little endian communications.</param>
        /// <param name="isAuxiliary">A value indicating whether the device is Auxiliary.</param>
        /// <param name="isEcu">A value indicating whether the device is ECU.</param>
        internal AncillaryDevicePresenceDetails(EthernetDiscoveryDetails details, Messages.AncillaryDeviceRecord ancillaryRecord, bool connectToDevice, bool isLittleEndian, bool isAuxiliary, bool isEcu)
        {
            if (details == null)
            {
                throw new ArgumentNullException("details");
            }
            if (ancillaryRecord == null)
            {
                throw new ArgumentNullException("ancillaryRecord");
            }
            Name = ancillaryRecord.Name;
            IPAddress = details.RemoteAddress;
            OSPort = ancillaryRecord.CommandPort;
            LocalIPAddress = details.LocalAddress;
            // Only the keep-alive port is stored, inside this endpoint; GetObjectData saves it as
            // the port of ConnectivityEndPoint.
            ConnectivityEndPoint = new IPEndPoint(IPAddress, ancillaryRecord.KeepAlivePort);
            ConnectToDevice = connectToDevice;
            IsLittleEndian = isLittleEndian;
            IsAuxiliary = isAuxiliary;
            IsEcu = isEcu;

            // These fields are populated for v1.0.64 and greater.
            AssociatedDeviceName = ancillaryRecord.ChpDeviceName;
            // Devices that do not supply these fields give whatever defaults the record holds.
            AssociatedDeviceSerialNumber = ancillaryRecord.ChpSerialNumber;
        }

        /// <summary>
        /// Creates a copy of this record with a new local IP address,
        /// typically discovered through a Route table lookup.
        /// </summary>
        /// <param name="address">The new local IP address.</param>
        /// <returns>A copy of this record with the assigned value.</returns>
        internal AncillaryDevicePresenceDetails MemberwiseCloneWithNewLocalIPAddress(IPAddress address)
        {
            // A shallow copy: the IPAddress and endpoint objects are shared with the original, and
            // only the local address is replaced.
            var retVal = (AncillaryDevicePresenceDetails)MemberwiseClone();
            retVal.LocalIPAddress = address;
            return retVal;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AncillaryDevicePresenceDetails"/> class.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo to populate
        /// with data.</param>
        /// <param name="context">The destination (see
        /// System.Runtime.Serialization.StreamingContext) for this serialization.</param>
        /// <exception cref="System.Runtime.Serialization.SerializationException">
        /// Failed deserialization, see serialization message.
        /// </exception>
        protected AncillaryDevicePresenceDetails(SerializationInfo info, StreamingContext context)
        {
            var version = info.GetInt32(s_versionSerializationKey);
            // Older versions are accepted; only newer data is refused, because unknown keys would
            // fail or be lost.
            if (version > s_persistenceVersion)
            {
                throw new SerializationException(Resources.Exception_DeviceDiscoveryPersistenceTooNew);
            }
            Name = info.GetString(s_nameSerializationKey);
            IPAddress = (IPAddress)info.GetValue(s_ipAddressSerializationKey, typeof(IPAddress));
            OSPort = info.GetInt32(s_osPortSerializationKey);
            LocalIPAddress = (IPAddress)info.GetValue(s_localIPAddressSerializationKey, typeof(IPAddress));
            // Rebuilt from IPAddress, so IPAddress must be read before this line.
            ConnectivityEndPoint = new IPEndPoint(IPAddress, info.GetInt32(s_keepAlivePortSerializationKey));
            ConnectToDevice = info.GetBoolean(s_connectToDeviceSerializationKey);
            IsLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
            IsAuxiliary = info.GetBoolean(s_isAuxiliarySerializationKey);
            AssociatedDeviceName = info.GetString(s_associatedDeviceNameSerializationKey);
            AssociatedDeviceSerialNumber = info.GetInt32(s_associatedDeviceSerialNumberSerializationKey);

            // s_isEcuSerializationKey was introduced in s_persistenceVersion == 2
            if (version > 1)
            {
                IsEcu = info.GetBoolean(s_isEcuSerializationKey);
            }
        }

        /// <inheritdoc />
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // Always saves the current version, including IsEcu, so saved data can only be read
            // back by code that handles version 2.
            info.AddValue(s_versionSerializationKey, s_persistenceVersion);
            info.AddValue(s_nameSerializationKey, Name);
            info.AddValue(s_ipAddressSerializationKey, IPAddress);
            info.AddValue(s_osPortSerializationKey, OSPort);
            info.AddValue(s_localIPAddressSerializationKey, LocalIPAddress);
            info.AddValue(s_keepAlivePortSerializationKey, ConnectivityEndPoint.Port);
            info.AddValue(s_connectToDeviceSerializationKey, ConnectToDevice);
            info.AddValue(s_isLittleEndianSerializationKey, IsLittleEndian);
            info.AddValue(s_isAuxiliarySerializationKey, IsAuxiliary);
            info.AddValue(s_associatedDeviceNameSerializationKey, AssociatedDeviceName);
            info.AddValue(s_associatedDeviceSerialNumberSerializationKey, AssociatedDeviceSerialNumber);
            info.AddValue(s_isEcuSerializationKey, IsEcu);
        }

        /// <summary>
        /// Gets the IP address of the device.
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// Gets the command port of the device.
        /// </summary>
        public int OSPort { get; private set; }

        /// <summary>
        /// Gets the local IP address of the interface on which the device was detected.
        /// </summary>
        /// <remarks>
        /// This address may not be usable for connecting to the device. You should use
        /// the value in <see cref="ConnectivityEndPoint"/> to determine the local IP address
        /// to use when connecting to a device.
        /// </remarks>
        public IPAddress LocalIPAddress { get; private set; }

        /// <summary>
        /// Gets the IP end point that should be pinged to determine whether or not the device is connectible.
        /// </summary>
        public IPEndPoint ConnectivityEndPoint { get; private set; }
        
        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the device should be connected to.
        /// </summary>
        public bool ConnectToDevice { get; private set; }
        
        /// <summary>
        /// Gets a value indicating whether the device supports little endian transactors.
        /// </summary>
        public bool IsLittleEndian { get; private set; }

        /// <summary>
        /// Gets the name of the device this ancillary device is associated with.
        /// </summary>
        /// <remarks>
        /// This value is the ChpDeviceName field of the AncillaryDeviceRecord in an
        /// AncillaryDiscoveryResponse record and is only populated for ancillary records
        /// produced by v1.0.64 or greater devices.
        /// </remarks>
        public string AssociatedDeviceName { get; private set; }

        /// <summary>
        /// Gets the serial number of the device this ancillary device is associated with.
        /// </summary>
        /// <remarks>
        /// This value is the ChpSerialNumber field of the AncillaryDeviceRecord in an
        /// AncillaryDiscoveryResponse record and is only populated for ancillary records
        /// produced by v1.0.64 or greater devices.
        /// </remarks>
        public int AssociatedDeviceSerialNumber { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this is an auxiliary device.
        /// </summary>
        public bool IsAuxiliary { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this is an ECU device.
        /// </summary>
        public bool IsEcu { get; private set; }
    }
}

using System;
using System.Net;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// Describes the details of a connected auxiliary device.
    /// </summary>
    public sealed class ConnectedAuxiliaryDeviceDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedAuxiliaryDeviceDetails"/>.
        /// </summary>
        public ConnectedAuxiliaryDeviceDetails(string name, string associatedDeviceName, int associatedDeviceSerialNumber, IPAddress deviceAddress, int osPort, int alternateDataSetPort, bool supportsFirmwareUpdates, bool supportsNetworkAddressChange, bool supportsRename, bool supportsAssociation, bool isSerialNumberValid, int serialNumber, bool isConnectedToADifferentPort, string connectedMachineName)
        {
            // An empty name is rejected as well as a null one, although both raise
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Only a negative OS port is rejected; zero and any positive value are accepted, and
            // AlternateDataSetPort gets no range check at all.
            if (osPort < 0)
            {
                throw new ArgumentOutOfRangeException("osPort");
            }

            Name = name;
            // A null device address is accepted and stored as given.
            DeviceAddress = deviceAddress;
            OSPort = osPort;
            AlternateDataSetPort = alternateDataSetPort;
            // The associated device name and the connected machine name are stored without checks,
            // so either may be null or empty.
            AssociatedDeviceName = associatedDeviceName;
            AssociatedDeviceSerialNumber = associatedDeviceSerialNumber;
            SupportsFirmwareUpdates = supportsFirmwareUpdates;
            SupportsNetworkAddressChange = supportsNetworkAddressChange;
            SupportsRename = supportsRename;
            SupportsAssociation = supportsAssociation;
            // The serial number is stored even when isSerialNumberValid is false, so check
            // IsSerialNumberValid before using SerialNumber.
            SerialNumber = serialNumber;
            IsSerialNumberValid = isSerialNumberValid;
            IsConnectedToADifferentPort = isConnectedToADifferentPort;
            ConnectedMachineName = connectedMachineName;
        }

        /// <summary>
        /// Gets the associated device name.
        /// </summary>
        public string AssociatedDeviceName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the associated device serial number.
        /// </summary>
        public int AssociatedDeviceSerialNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the connected machine name.
        /// </summary>
        public string ConnectedMachineName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device address.
        /// </summary>
        public IPAddress DeviceAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets whether the device is connected to a different port.
        /// </summary>
        public bool IsConnectedToADifferentPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets whether serial number is valid.
        /// </summary>
        public bool IsSerialNumberValid
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the alternate dataset port.
        /// </summary>
        public int AlternateDataSetPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the port to be used to communicate with the device
        /// once the connected device has been established.
        /// </summary>
        public int OSPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public int SerialNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance of device supports association with another device.
        /// </summary>
        public bool SupportsAssociation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance of device supports firmware updates.
        /// </summary>
        public bool SupportsFirmwareUpdates
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance of device supports  network address change.
        /// </summary>
        public bool SupportsNetworkAddressChange
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance of device supports rename.
        /// </summary>
        public bool SupportsRename
        {
            get;
            private set;
        }
    }
}

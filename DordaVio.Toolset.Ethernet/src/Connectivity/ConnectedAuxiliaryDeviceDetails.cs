/*
 * Immutable description of a connected auxiliary device: its name, ports, associated device,
 * serial number and supported operations. The constructor rejects only an empty name and a
 * negative OS port; every other value is stored exactly as given.
 */
namespace DordaVio.Toolset.Ethernet.Connectivity
{
    using System;

    public sealed class ConnectedAuxiliaryDeviceDetails
    {
        public ConnectedAuxiliaryDeviceDetails(
            string name,
            string associatedDeviceName,
            int associatedDeviceSerialNumber,
            int osPort,
            int alternateDataSetPort,
            bool supportsFirmwareUpdates,
            bool supportsNetworkAddressChange,
            bool supportsRename,
            bool supportsAssociation,
            bool isSerialNumberValid,
            int serialNumber)
        {
            // An empty name also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Port 0 is accepted and only negatives throw; AlternateDataSetPort is not
            // range-checked.
            if (osPort < 0)
            {
                throw new ArgumentOutOfRangeException("osPort");
            }

            this.Name = name;
            this.OSPort = osPort;
            this.AlternateDataSetPort = alternateDataSetPort;
            this.AssociatedDeviceName = associatedDeviceName;
            this.AssociatedDeviceSerialNumber = associatedDeviceSerialNumber;
            this.SupportsFirmwareUpdates = supportsFirmwareUpdates;
            this.SupportsNetworkAddressChange = supportsNetworkAddressChange;
            this.SupportsRename = supportsRename;
            this.SupportsAssociation = supportsAssociation;
            // SerialNumber and IsSerialNumberValid are stored independently; the constructor does
            // not check one against the other.
            this.SerialNumber = serialNumber;
            this.IsSerialNumberValid = isSerialNumberValid;
        }

        public string Name
        {
            get;
            // Private setters make every property read-only outside the class once constructed.
            private set;
        }

        public bool SupportsRename
        {
            get;
            private set;
        }

        public int OSPort
        {
            get;
            private set;
        }

        public int AlternateDataSetPort
        {
            get;
            private set;
        }

        public string AssociatedDeviceName
        {
            get;
            private set;
        }

        public int AssociatedDeviceSerialNumber
        {
            get;
            private set;
        }

        public bool SupportsFirmwareUpdates
        {
            get;
            private set;
        }

        public bool SupportsNetworkAddressChange
        {
            get;
            private set;
        }

        public bool SupportsAssociation
        {
            get;
            private set;
        }

        public bool IsSerialNumberValid
        {
            get;
            private set;
        }

        public int SerialNumber
        {
            get;
            private set;
        }
    }
}

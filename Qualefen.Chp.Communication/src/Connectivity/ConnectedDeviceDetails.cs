using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// Describes the details of a connected device.
    /// </summary>
    public class ConnectedDeviceDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedDeviceDetails"/>.
        /// </summary>
        public ConnectedDeviceDetails(int osPort, Guid setupIdentifier, int metafileVersion, string variant, string bootVersion, string osVersion, string applicationVersion, string applicationDeviceName, bool supportsVariants, bool supportsNetworkAddressChange, string firmwareName, bool isConnectedToADifferentPort, string connectedMachineName)
        {
            // No argument is validated here, so every string may be null and the port may be
            // negative.
            OSPort = osPort;
            SetupIdentifier = setupIdentifier;
            MetafileVersion = metafileVersion;
            Variant = variant;
            BootVersion = bootVersion;
            OSVersion = osVersion;
            ApplicationVersion = applicationVersion;
            ApplicationDeviceName = applicationDeviceName;
            SupportsVariants = supportsVariants;
            SupportsNetworkAddressChange = supportsNetworkAddressChange;
            FirmwareName = firmwareName;
            IsConnectedToADifferentPort = isConnectedToADifferentPort;
            ConnectedMachineName = connectedMachineName;
        }

        /// <summary>
        /// Gets the OS port used to communicate with the connected device.
        /// </summary>
        public int OSPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the setup identifier of the connected device.
        /// </summary>
        public Guid SetupIdentifier
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the metafile version of the connected device.
        /// </summary>
        public int MetafileVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the variant name of the connected device.
        /// </summary>
        public string Variant
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the boot version running on the device.
        /// </summary>
        public string BootVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the OS version running on the device.
        /// </summary>
        public string OSVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the application version running on the device.
        /// </summary>
        public string ApplicationVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device name, as supplied by the application.
        /// </summary>
        public string ApplicationDeviceName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this device supports variants.
        /// </summary>
        public bool SupportsVariants
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this device supports setting the 
        /// network address.
        /// </summary>
        public bool SupportsNetworkAddressChange
        {
            // This property has no setter, so it can be assigned only from the constructor.
            get;
        }

        /// <summary>
        /// Gets the name of the device firmware.
        /// </summary>
        public string FirmwareName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets whether connected to a different port.
        /// </summary>
        public bool IsConnectedToADifferentPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the machine name that the device is connected to.
        /// </summary>
        public string ConnectedMachineName
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Describes a class that can be used to compare two instances of <see cref="ConnectedDeviceDetails"/>
    /// </summary>
    public sealed class ConnectedDeviceDetailsEqualityComparer : IEqualityComparer<ConnectedDeviceDetails>
    {
        /// <summary>
        /// Describes a single instance of this class.
        /// </summary>
        public static readonly ConnectedDeviceDetailsEqualityComparer Instance = new ConnectedDeviceDetailsEqualityComparer();

        /// <summary>
        /// The constructor is private so that the shared Instance is the only way to obtain this
        /// comparer.
        /// </summary>
        private ConnectedDeviceDetailsEqualityComparer()
        {
        }

        #region IEqualityComparer<ConnectedDeviceDetails> Members

        /// <summary>
        /// Finds whether a pair of <see cref="ConnectedDeviceDetails"/> are equal.
        /// </summary>
        /// <param name="x">The one to compare.</param>
        /// <param name="y">The other one to compare.</param>
        /// <returns><b>True</b> if both instances are equal, otherwise <b>false</b>.</returns>
        public bool Equals(ConnectedDeviceDetails x, ConnectedDeviceDetails y)
        {
            // When exactly one argument is null, rc stays false and the pair is treated as
            // unequal.
            bool rc = false;

            if (x == null && y == null)
            {
                rc = true;
            }
            else if (x != null && y != null)
            {
                // Only the metafile version, OS port and setup identifier take part in equality;
                // versions, names, variant and flags are ignored. Two details differing only in,
                // say, OSVersion compare as equal.
                rc = x.MetafileVersion == y.MetafileVersion && x.OSPort == y.OSPort && x.SetupIdentifier == y.SetupIdentifier;
            }

            return rc;
        }

        /// <summary>
        /// Generates a hash code from an instance of <see cref="ConnectedDeviceDetails"/>
        /// </summary>
        /// <param name="obj">The instance from which to generate a hash code.</param>
        /// <returns>A hash code.</returns>
        public int GetHashCode(ConnectedDeviceDetails obj)
        {
            // Unlike Equals, which accepts null, this method throws on null. Hash-based
            // collections therefore cannot hold a null key when using this comparer.
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // The hash uses the same three fields as Equals, so objects that compare equal always
            // produce the same hash. Because XOR is order-independent, swapping the port and
            // metafile values gives the same hash: port 5, version 3 hashes like port 3, version
            // 5.
            return obj.MetafileVersion.GetHashCode() ^ obj.OSPort.GetHashCode() ^ obj.SetupIdentifier.GetHashCode();
        }

        #endregion IEqualityComparer<ConnectedDeviceDetails> Members
    }
}

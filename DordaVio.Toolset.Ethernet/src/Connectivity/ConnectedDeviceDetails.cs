/*
 * Carries the details reported for one connected device as a fixed set of values. The constructor
 * assigns each argument to a property whose setter is private, so code outside this class cannot
 * change them afterwards.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Connectivity
{
    public class ConnectedDeviceDetails
    {
        /// <summary>
        /// No argument is checked, so null strings and an empty Guid are stored as given and are
        /// returned unchanged by the properties.
        /// </summary>
        public ConnectedDeviceDetails (int osPort,
                                       Guid setupIdentifier,
                                       int metafileVersion,
                                       string variant,
                                       string bootVersion,
                                       string osVersion,
                                       string applicationVersion,
                                       string applicationDeviceName,
                                       bool supportsVariants,
                                       string firmwareName)
        {
            OSPort                = osPort;
            SetupIdentifier       = setupIdentifier;
            MetafileVersion       = metafileVersion;
            Variant               = variant;
            BootVersion           = bootVersion;
            OSVersion             = osVersion;
            ApplicationVersion    = applicationVersion;
            ApplicationDeviceName = applicationDeviceName;
            SupportsVariants      = supportsVariants;
            FirmwareName          = firmwareName;
        }

        #region Public Properties

        /// <summary>
        /// Only OSPort, SetupIdentifier and MetafileVersion are compared by
        /// ConnectedDeviceDetailsEqualityComparer. Two instances that differ only in versions,
        /// variant, names or SupportsVariants count as the same device there.
        /// </summary>
        public int OSPort { get; private set; }

        public Guid SetupIdentifier { get; private set; }

        public int MetafileVersion { get; private set; }

        public string Variant { get; private set; }

        public string BootVersion { get; private set; }

        public string OSVersion { get; private set; }

        public string ApplicationVersion { get; private set; }

        public string ApplicationDeviceName { get; private set; }

        public bool SupportsVariants { get; private set; }

        public string FirmwareName { get; private set; }

        #endregion

    }
}

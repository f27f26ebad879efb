using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// What is known of the device a radio receives from, written into the outings logged from it.
    /// </summary>
    internal sealed class DeviceInformation
    {
        public DeviceInformation(string deviceName, string id, string bootVersion, string osVersion, string applicationVersion, int metafileVersion, IEnumerable<IDeviceComponent> components)
        {
            DeviceName = deviceName;
            Id = id;
            BootVersion = bootVersion;
            OSVersion = osVersion;
            ApplicationVersion = applicationVersion;
            MetafileVersion = metafileVersion;
            Components = components == null ? new List<IDeviceComponent>() : components.ToList();
        }

        public string DeviceName { get; }

        /// <summary>
        /// Gets or sets the device's identifier, which the user may change.
        /// </summary>
        public string Id { get; set; }

        public string BootVersion { get; }

        public string OSVersion { get; }

        public string ApplicationVersion { get; }

        public int MetafileVersion { get; }

        public IList<IDeviceComponent> Components { get; }

        /// <summary>
        /// Gets the system details written into an outing: the device and its software versions.
        /// </summary>
        public string SystemDetails
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}; Metafile {1}; Boot {2}; OS {3}; Application {4}",
                    DeviceName, MetafileVersion, BootVersion, OSVersion, ApplicationVersion);
            }
        }
    }
}

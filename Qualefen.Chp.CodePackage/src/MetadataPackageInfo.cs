using System;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Metadata from BPAK
    /// </summary>
    internal class MetadataPackageInfo 
    {
        /// <summary>
        /// Create a new instance of <see cref="MetadataPackageInfo"/>
        /// </summary>
        /// <param name="metafileName">The name of the metadata file</param>
        /// <param name="deviceName">Name of the device found in the metadata</param>
        /// <param name="minVersion">Minimum version of the device found in the metadata</param>
        /// <param name="version">Device version found in the metadata</param>
        /// <param name="isLittleEndian">Integer byte order for the device</param>
        /// <param name="setupIdentifier">The identifier of top-level setup in the metadata</param>
        public MetadataPackageInfo(string metafileName, string deviceName, System.Version minVersion, string version, bool isLittleEndian, Guid setupIdentifier)
        {
            // Immutable record; MinVersion is parsed but Version is kept as the raw string.
            MetafileName= metafileName;
            DeviceName = deviceName;
            MinVersion = minVersion;
            Version = version;
            IsLittleEndian = isLittleEndian;
            SetupIdentifier = setupIdentifier;
        }

        /// <summary>
        /// Name of the metadata file
        /// </summary>
        public string MetafileName { get; }

        /// <summary>
        /// Device name found in the metadata file
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Minimum device version found in the metadata file
        /// </summary>
        public System.Version MinVersion { get; }

        /// <summary>
        /// Device version found in the metadata file
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Boolean indicating whether the device hardware byte order is Little Endian
        /// </summary>
        public bool IsLittleEndian { get; }

        /// <summary>
        /// The identifier of top-level setup in the metadata
        /// </summary>
        public Guid SetupIdentifier { get; }
    }
}

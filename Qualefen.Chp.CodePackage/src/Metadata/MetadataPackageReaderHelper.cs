using System;
using System.IO;
using System.IO.Packaging;

namespace Qualefen.Chp.CodePackage.Metadata
{
    /// <summary>
    /// Reads the header of a metadata package (.toolset), an OPC package whose core properties
    /// describe it the way a code package's own properties do: Subject holds the metadata file
    /// name, Revision the metadata version, Version the minimum Toolset version; Title holds the
    /// device name, Identifier the top-level setup identifier and Category the device byte order
    /// ("LittleEndian" or "BigEndian").
    /// </summary>
    internal static class MetadataPackageReaderHelper
    {
        private const string s_littleEndian = "LittleEndian";

        /// <summary>
        /// Opens the metadata package held in the stream for reading.
        /// </summary>
        public static Package OpenPackage(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            return Package.Open(stream, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// Reads the header properties of an open metadata package.
        /// </summary>
        public static MetadataPackageInfo ReadProperties(Package package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            PackageProperties properties = package.PackageProperties;
            System.Version.TryParse(properties.Version, out System.Version minVersion);
            Guid.TryParse(properties.Identifier, out Guid setupIdentifier);
            bool isLittleEndian = string.Equals(properties.Category, s_littleEndian, StringComparison.OrdinalIgnoreCase);

            return new MetadataPackageInfo(properties.Subject, properties.Title, minVersion, properties.Revision, isLittleEndian, setupIdentifier);
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// A metadata package (a ".toolset" file): an OPC package holding a device's metadata files
    /// under "/Metadata/", the files of an auto-coded model under "/Model/" and, optionally, a
    /// snapshot of the channel database. Its core properties describe it: Subject holds the
    /// metafile name, Revision the metadata version, Version the minimum Toolset version, Title
    /// the device name, Identifier the setup identifier and Category the device byte order
    /// ("LittleEndian" or "BigEndian").
    /// </summary>
    public sealed class MetadataPackage : IDisposable
    {
        /// <summary>
        /// The extension of a metadata package file.
        /// </summary>
        public const string FileExtensionWithPeriod = ".toolset";

        /// <summary>
        /// The longest full path a setup file may have (Windows' MAX_PATH less its terminating null).
        /// </summary>
        public const int MaxSetupFilePathLength = 259;

        private const string s_metadataFolder = "Metadata";
        private const string s_modelFolder = "Model";
        private const string s_littleEndian = "LittleEndian";
        private const string s_bigEndian = "BigEndian";
        private const string s_fileContentType = "application/octet-stream";

        private readonly Package m_package;

        private MetadataPackage(Package package, string filePath)
        {
            m_package = package;
            FilePath = filePath;

            PackageProperties properties = package.PackageProperties;
            if (string.IsNullOrEmpty(properties.Subject) || !Version.TryParse(properties.Revision, out Version metadataVersion))
                throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a metadata package.", filePath));

            MetadataKey = new MetadataKey(properties.Subject, metadataVersion);
            MinimumToolsetVersion = Version.TryParse(properties.Version, out Version minimumVersion) ? minimumVersion : new Version(0, 0);
            DeviceName = properties.Title;
            IsLittleEndian = string.Equals(properties.Category, s_littleEndian, StringComparison.OrdinalIgnoreCase);
            UniqueIdentifier = Guid.TryParse(properties.Identifier, out Guid identifier) ? identifier : Guid.Empty;
            ChangeHistory = properties.Description ?? string.Empty;
        }

        /// <summary>
        /// Gets the history of the package's metadata changes (one line per change, see <see cref="Change"/>).
        /// </summary>
        public string ChangeHistory { get; }

        /// <summary>
        /// Gets the history of the package's metadata upgrades and downgrades: the same lines as
        /// <see cref="ChangeHistory"/>.
        /// </summary>
        public string UpgradeHistory => ChangeHistory;

        /// <summary>
        /// Gets the path of the package file.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Gets the key of the metadata in the package.
        /// </summary>
        public MetadataKey MetadataKey { get; }

        /// <summary>
        /// Gets the oldest Toolset that can use the package.
        /// </summary>
        public Version MinimumToolsetVersion { get; }

        /// <summary>
        /// Gets the name of the device the metadata describes.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Gets a value indicating whether the device is little endian.
        /// </summary>
        public bool IsLittleEndian { get; }

        /// <summary>
        /// Gets the identifier of the setup the package belongs to; empty for public metadata.
        /// </summary>
        public Guid UniqueIdentifier { get; }

        /// <summary>
        /// Gets a value indicating whether this Toolset can use the package.
        /// </summary>
        public bool IsCompatible => MinimumToolsetVersion <= CurrentToolsetVersion;

        /// <summary>
        /// Gets the version of this Toolset (its informational version).
        /// </summary>
        public static Version CurrentToolsetVersion
        {
            get
            {
                var attribute = typeof(MetadataPackage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return attribute != null && Version.TryParse(attribute.InformationalVersion, out Version version)
                    ? version
                    : typeof(MetadataPackage).Assembly.GetName().Version;
            }
        }

        /// <summary>
        /// Opens a package file for reading.
        /// </summary>
        public static MetadataPackage OpenRead(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            Package package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                return new MetadataPackage(package, filePath);
            }
            catch
            {
                package.Close();
                throw;
            }
        }

        /// <summary>
        /// Opens a package held in a stream (e.g. inside a code package) for reading; it has no file path.
        /// </summary>
        public static MetadataPackage OpenRead(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            Package package = Package.Open(stream, FileMode.Open, FileAccess.Read);
            try
            {
                return new MetadataPackage(package, null);
            }
            catch
            {
                package.Close();
                throw;
            }
        }

        /// <summary>
        /// Writes a package of the metadata files in a folder (the folder's package contents
        /// sub-folder when it has one, as a metadata cache folder does) and, for an auto-coded
        /// model, the model's files.
        /// </summary>
        public static void Create(string filePath, string metadataFolder, MetadataKey key, string deviceName, bool isLittleEndian, string autoCodingFolder)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (string.IsNullOrEmpty(metadataFolder))
                throw new ArgumentNullException(nameof(metadataFolder));
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            string contentsFolder = Path.Combine(metadataFolder, MetadataContext.PackageContentsSubdirectoryName);
            if (!Directory.Exists(contentsFolder))
                contentsFolder = metadataFolder;

            using (Package package = Package.Open(filePath, FileMode.Create, FileAccess.ReadWrite))
            {
                PackageProperties properties = package.PackageProperties;
                properties.Subject = key.MetafileName;
                properties.Revision = key.AssemblyVersion.ToString();
                properties.Version = CurrentToolsetVersion.ToString();
                properties.Title = deviceName;
                properties.Category = isLittleEndian ? s_littleEndian : s_bigEndian;

                AddFolder(package, contentsFolder, s_metadataFolder);
                if (!string.IsNullOrEmpty(autoCodingFolder))
                {
                    AddFolder(package, autoCodingFolder, s_modelFolder);
                }
            }
        }

        /// <summary>
        /// Replaces the metadata (and model) files of an existing package by those of another metadata version and
        /// records the change in the package's history.
        /// </summary>
        public static void Change(string filePath, string metadataFolder, string autoCodingFolder, MetadataKey key)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (string.IsNullOrEmpty(metadataFolder))
                throw new ArgumentNullException(nameof(metadataFolder));
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            string contentsFolder = Path.Combine(metadataFolder, MetadataContext.PackageContentsSubdirectoryName);
            if (!Directory.Exists(contentsFolder))
                contentsFolder = metadataFolder;

            using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                foreach (PackagePart part in package.GetParts().Where(part => IsIn(part, s_metadataFolder) || IsIn(part, s_modelFolder)).ToList())
                {
                    package.DeletePart(part.Uri);
                }

                AddFolder(package, contentsFolder, s_metadataFolder);
                if (!string.IsNullOrEmpty(autoCodingFolder))
                {
                    AddFolder(package, autoCodingFolder, s_modelFolder);
                }

                PackageProperties properties = package.PackageProperties;
                string change = string.Format(CultureInfo.InvariantCulture, "{0:u}: {1} {2} -> {3} {4}",
                    DateTime.UtcNow, properties.Subject, properties.Revision, key.MetafileName, key.AssemblyVersion);
                properties.Description = string.IsNullOrEmpty(properties.Description) ? change : properties.Description + Environment.NewLine + change;
                properties.Subject = key.MetafileName;
                properties.Revision = key.AssemblyVersion.ToString();
            }
        }

        /// <summary>
        /// Writes the metadata files into one folder and the model's files into another.
        /// </summary>
        /// <param name="metadataDirectory">Where the metadata files go.</param>
        /// <param name="autoCodingDirectory">Where the model's files go; null when the metadata has no model.</param>
        /// <param name="autoCodingFilesOnly">Whether to write only the model's files (the metadata files are already there).</param>
        public void ExtractMetadataFilesToDirectory(string metadataDirectory, string autoCodingDirectory, bool autoCodingFilesOnly)
        {
            if (!autoCodingFilesOnly)
            {
                if (string.IsNullOrEmpty(metadataDirectory))
                    throw new ArgumentNullException(nameof(metadataDirectory));
                ExtractFolder(s_metadataFolder, metadataDirectory);
            }

            if (!string.IsNullOrEmpty(autoCodingDirectory))
            {
                ExtractFolder(s_modelFolder, autoCodingDirectory);
            }
        }

        /// <summary>
        /// Adds the channels of the package's channel database snapshot (if it has one) to a
        /// channel database, leaving the channels it already has as they are.
        /// </summary>
        public void MergeChannelDatabaseSnapshot(IChannelDatabase channelDatabase)
        {
            if (channelDatabase == null)
                throw new ArgumentNullException(nameof(channelDatabase));

            Uri snapshotUri = PackUriHelper.CreatePartUri(new Uri(DataSetStoreOperations.ChannelDatabaseSnapshotName, UriKind.Relative));
            if (m_package.PartExists(snapshotUri))
            {
                using (Stream stream = m_package.GetPart(snapshotUri).GetStream(FileMode.Open, FileAccess.Read))
                {
                    channelDatabase.Import(stream, false);
                }
            }
        }

        public void Dispose()
        {
            m_package.Close();
        }

        private static bool IsIn(PackagePart part, string packageFolder)
        {
            return part.Uri.OriginalString.StartsWith("/" + packageFolder + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddFolder(Package package, string folder, string packageFolder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetFullPath(file).Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                string escaped = string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(packageFolder + "/" + escaped, UriKind.Relative));
                PackagePart part = package.CreatePart(partUri, s_fileContentType, CompressionOption.Normal);
                using (Stream source = File.OpenRead(file))
                using (Stream destination = part.GetStream(FileMode.Create, FileAccess.Write))
                {
                    source.CopyTo(destination);
                }
            }
        }

        private void ExtractFolder(string packageFolder, string directory)
        {
            string prefix = "/" + packageFolder + "/";
            foreach (PackagePart part in m_package.GetParts().ToList())
            {
                string uri = part.Uri.OriginalString;
                if (!uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                string relative = Uri.UnescapeDataString(uri.Substring(prefix.Length)).Replace('/', Path.DirectorySeparatorChar);
                string target = Path.Combine(directory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                using (Stream destination = File.Create(target))
                {
                    source.CopyTo(destination);
                }
            }
        }
    }
}

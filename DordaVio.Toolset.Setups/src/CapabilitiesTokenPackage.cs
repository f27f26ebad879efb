/*
 * Reads and writes capability token files stored as Open Packaging Convention packages. The core
 * package properties hold the variant name, version, metadata names, description and serial
 * number. A "/token" part holds a version-prefixed raw token produced by a registered creator
 * delegate, and a "/data" part holds a DSA signature followed by the signed variant properties
 * bytes. Create builds the file through the protected constructor, writes both parts, and relies
 * on Dispose to write the core properties. Open(string) and Open(Stream) read the core properties
 * back and verify the data part into VariantProperties. Subclasses must register the static
 * creator and verification delegates, shared by every instance, before Create or
 * ReadVerifiedVariantStream runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Setups
{
    /// <content>
    /// Defines a package for resource capabilities.
    /// </content>
    [Serializable]
    public class CapabilitiesTokenPackage : IVariant, IDisposable
    {
        /// <summary>
        /// Part holding the token format version as an Int32 followed by the raw token bytes, which
        /// ReadDataSet hands back without the version prefix.
        /// </summary>
        private static readonly Uri s_tokenPackagePartUri =
            new Uri("/token", UriKind.Relative);

        /// <summary>
        /// Part holding the properties version, the signature length and bytes, and then the signed
        /// properties bytes. Both loading paths treat a package without this part as not a valid
        /// token.
        /// </summary>
        private static readonly Uri s_dataPackagePartUri =
            new Uri("/data", UriKind.Relative);

        // Placeholder: CSP blob of the public key used to verify
        // signed variant properties
        private static byte[] s_publicKeyData = {
            0x00
        };

        // Made when a token's properties are verified (the placeholder key can't be imported, so none is).
        private static DSACryptoServiceProvider s_dsaProvider =>
            CreateDSAProvider();

        /// <summary>
        /// The file, access and mode that OpenPackage and Dispose pass to Package.Open each time
        /// the file is reopened. No package stays open between calls.
        /// </summary>
        private readonly string          m_fileName;
        private readonly FileAccess      m_fileAccess;
        private readonly FileMode        m_fileMode;
        /// <summary>
        /// Filled only when the data part exists. When the signature does not verify, it holds a
        /// freshly constructed, unread VariantProperties rather than null.
        /// </summary>
        private          VariantProperties m_variantProperties;

        private const string s_source = "CapabilitiesTokenPackage";
        private const int    s_currentTokenVersion      = 1;
        private const int    s_currentPropertiesVersion = 1;
        private const string s_tokenContentType =
            "Binary/CapabilitiesToken";
        private const string s_dataContentType =
            "Binary/CapabilitiesData";

        /// <summary>
        /// Static and shared by all instances, and set only through RegisterTokenCreator. Create
        /// calls it without a null check, so it must be registered first.
        /// </summary>
        private static Func<VariantPackage, int, Stream> s_tokenCreator;

        /// <summary>
        /// Static and set only through RegisterTokenVerification. ReadVerifiedVariantStream invokes
        /// it without a null check.
        /// </summary>
        private static Func<Stream, string, Stream> s_tokenVerification;

        /// <summary>
        /// Initializes a new instance of the <see cref="CapabilitiesTokenPackage"/> class that
        /// opens a capabilities token package.
        /// </summary>
        /// <param name="fileName">The package file to open.</param>
        /// <param name="fileAccess">Specifies whether the package will be opened in read-only mode or
        /// read/write mode.</param>
        /// <param name="fileMode">
        /// Specifies whether the package will use an existing package file, or if a package file should be
        /// created when this package is opened.
        /// </param>
        protected CapabilitiesTokenPackage(
            string     fileName,
            FileAccess fileAccess,
            FileMode   fileMode)
        {
            // Null and empty names are both reported as ArgumentNullException.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            m_fileName   = fileName;
            m_fileAccess = fileAccess;
            m_fileMode   = fileMode;

            // Write-only access is rejected because the Open path must read properties from the
            // file. Together with the Create check below, ReadWrite is the only access that can
            // create a file.
            if (fileAccess == FileAccess.Write)
            {
                throw new ArgumentException(
                    "'FileAccess.Write' is not supported.",
                    "fileAccess");
            }

            // Only Create, CreateNew and Open are accepted. Append, Truncate and OpenOrCreate are
            // refused before the file is touched.
            switch (fileMode)
            {
                case FileMode.Append:
                    throw new ArgumentException(
                        "'FileMode.Append' is not supported.",
                        "fileAccess");
                case FileMode.Truncate:
                    throw new ArgumentException(
                        "'FileMode.Truncate' is not supported.",
                        "fileAccess");
                case FileMode.OpenOrCreate:
                    throw new ArgumentException(
                        "'FileMode.OpenOrCreate' is not supported.",
                        "fileAccess");
                case FileMode.CreateNew:
                case FileMode.Create:
                    // Access must include the Write bit. For example, FileAccess.Read with
                    // FileMode.Create fails here, while ReadWrite with Create passes on to create
                    // the package.
                    if ((fileAccess & FileAccess.Write) !=
                        FileAccess.Write)
                    {
                        throw new ArgumentException(
                            "FileMode is not compatible with FileAccess",
                            "fileMode");
                    }

                    // Create a package and exit, when the file mode is
                    // switched to Open this object will attempt to read
                    // from the file internally
                    using (Package.Open(fileName, fileMode, fileAccess))
                    {
                    }

                    // Switching to Open makes later OpenPackage calls and Dispose reopen the file
                    // just created. Reusing Create would truncate it again.
                    m_fileMode = FileMode.Open;
                    break;
                // A file that exists but has no data part makes ReadProperties return false, which
                // surfaces as the IOException below.
                case FileMode.Open:
                    // Get the version number and variant name from the
                    // package
                    if (!ReadProperties())
                    {
                        throw new IOException(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                Properties.Resources.
                                    Exception_CapabilitiesTokenCouldNotBeRead,
                                fileName));
                    }

                    break;
                // Reached only for integer values cast to FileMode that match none of its named
                // members.
                default:
                    throw new InvalidEnumArgumentException(
                        "fileMode",
                        (int) fileMode,
                        typeof(FileMode));
            }
        }

        private CapabilitiesTokenPackage()
        {
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="CapabilitiesTokenPackage" /> class.
        /// </summary>
        ~CapabilitiesTokenPackage()
        {
            // The finalizer passes false, so the package properties are never written during
            // finalization.
            Dispose(false);
        }

        /// <summary>
        /// Disposes the object and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Writing the properties happens here, so a token created with write access must be
            // disposed for its title, version, identifier, subject, description and revision to
            // reach the file.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the object and releases resources.
        /// </summary>
        /// <param name="disposing">
        /// A value indicating whether managed resources should be released.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Update the package properties on disposal if write access
            // is enabled
            if (disposing && (m_fileAccess & FileAccess.Write) ==
                FileAccess.Write)
            {
                // The file is reopened with m_fileMode, which the constructor has already set to
                // Open for created files, so existing parts are kept. The serial number is written
                // with the invariant culture to match the parsing in both Open methods.
                using (Package package =
                    Package.Open(m_fileName, m_fileMode, m_fileAccess))
                {
                    package.PackageProperties.Title    =
                        VariantName;
                    package.PackageProperties.Version  =
                        VariantVersion.ToString();
                    package.PackageProperties.Identifier =
                        MetadataName;
                    package.PackageProperties.Subject =
                        MetadataDisplayName;
                    package.PackageProperties.Description =
                        Description;
                    package.PackageProperties.Revision =
                        SerialNumber.ToString(
                            CultureInfo.InvariantCulture);
                }
            }
        }

        #region Methods

        /// <summary>
        /// Loads a token from the given stream.
        /// </summary>
        /// <param name="stream">The stream to load from.</param>
        /// <returns>The loaded token.</returns>
        public static CapabilitiesTokenPackage Open(
            Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            CapabilitiesTokenPackage result = null;

            try
            {
                // This path reads from any package stream without a file name. It uses the private
                // constructor, so m_fileAccess keeps its default and Dispose writes nothing back.
                using (Package package = Package.Open(stream))
                {
                    result =
                        new CapabilitiesTokenPackage();
                    result.VariantName =
                        package.PackageProperties.Title;
                    string versionString =
                        package.PackageProperties.Version;
                    // A missing Version or Revision property is skipped, leaving the default
                    // value, unlike ReadProperties, where both are required.
                    if (versionString != null)
                    {
                        result.VariantVersion =
                            new Version(versionString);
                    }

                    result.MetadataName =
                        package.PackageProperties.Identifier;
                    result.MetadataDisplayName =
                        package.PackageProperties.Subject;
                    result.Description =
                        package.PackageProperties.Description;
                    string serialNumber =
                        package.PackageProperties.Revision;
                    if (serialNumber != null)
                    {
                        result.SerialNumber =
                            int.Parse(
                                serialNumber,
                                CultureInfo.InvariantCulture);
                    }

                    // Store variant properties if a properties token
                    // was found
                    if (package.PartExists(
                        s_dataPackagePartUri))
                    {
                        using (
                            Stream tokenStream =
                                package.
                                    GetPart(
                                        s_dataPackagePartUri).
                                        GetStream(
                                            FileMode.Open,
                                            FileAccess.Read))
                        {
                            using (
                                BinaryReader reader =
                                    new BinaryReader(
                                        tokenStream))
                            {
                                // The data part is read and its signature checked with a provider
                                // built on each access to s_dsaProvider. When the signature fails,
                                // an empty VariantProperties is stored.
                                result.m_variantProperties =
                                    ReadPropertiesStream(
                                        tokenStream,
                                        s_dsaProvider);
                            }

                        }
                    }
                    else
                    {
                        // Invalidate token
                        result.Dispose();
                        result = null;
                    }
                }
            }
            catch (FileFormatException ex)
            {
                // File format and IO failures, including end of stream from a truncated data part,
                // are logged. The method then returns whatever result currently holds.
                Log.Add(
                    Severity.Error,
                    s_source,
                    SetupsResources.InvalidTokenStream,
                    ex.Message);
            }
            catch (IOException ex)
            {
                Log.Add(
                    Severity.Error,
                    s_source,
                    SetupsResources.InvalidTokenStream,
                    ex.Message);
            }
            catch (FormatException ex)
            {
                // A malformed Version or Revision string ends up here. The partially filled token
                // is disposed and null is returned.
                Log.Add(
                    Severity.Error,
                    s_source,
                    SetupsResources.InvalidTokenStream,
                    ex.Message);
                result?.Dispose();
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Loads a token from the given file.
        /// </summary>
        /// <param name="fileName">The file to load from.</param>
        /// <returns>The loaded token.</returns>
        public static CapabilitiesTokenPackage Open(
            string fileName)
        {
            CapabilitiesTokenPackage result = null;
            try
            {
                // Construction in Open mode reads the core properties and the data part. It throws
                // IOException when the data part is absent, which the handler below logs,
                // returning null.
                result =
                    new CapabilitiesTokenPackage(
                        fileName,
                        FileAccess.Read,
                        FileMode.Open);
            }
            catch (FileFormatException ex)
            {
                // The log message names the file and the exception message, instead of using the
                // resource string of the stream overload.
                Log.Add(
                    Severity.Error,
                    s_source,
                    "Invalid capabilities token encountered: "
                    + "'{0}' - {1}",
                    fileName,
                    ex.Message);
            }
            catch (IOException ex)
            {
                Log.Add(
                    Severity.Error,
                    s_source,
                    "Invalid capabilities token encountered: "
                    + "'{0}' - {1}",
                    fileName,
                    ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Creates a token for the given <paramref name="variant"/>
        /// and <paramref name="serialNumber"/> combination.
        /// </summary>
        /// <param name="fileName">The token file to create.</param>
        /// <param name="variant">The variant to bind to the token.</param>
        /// <param name="serialNumber">
        /// The serial number to bind to the token.
        /// </param>
        /// <param name="cryptoServiceProvider">
        /// The DSA provider to use for signing the variant properties.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the token file was created successfully;
        /// otherwise <see langword="false"/>.
        /// </returns>
        public static bool Create(
            string                  fileName,
            VariantPackage          variant,
            int                     serialNumber,
            DSACryptoServiceProvider cryptoServiceProvider)
        {
            if (variant == null)
            {
                throw new ArgumentNullException("variant");
            }

            // Negative serials are refused because the revision property stores the value as a
            // plain invariant-culture integer.
            if (serialNumber < 0)
            {
                throw new ArgumentOutOfRangeException("serialNumber");
            }

            bool result = false;

            // This creates an empty package file, or overwrites an existing one, and leaves the
            // instance in Open mode with ReadWrite access. Disposal at the end of this block
            // therefore writes the core properties set below.
            using (CapabilitiesTokenPackage token =
                new CapabilitiesTokenPackage(
                    fileName,
                    FileAccess.ReadWrite,
                    FileMode.Create))
            {
                // These values are only held in memory until the token is disposed. The parts
                // written in between do not depend on them.
                token.VariantName =
                    variant.VariantName;
                token.Description =
                    variant.Description;
                token.MetadataName =
                    variant.MetadataName;
                token.MetadataDisplayName =
                    variant.MetadataDisplayName;
                token.VariantVersion =
                    variant.VariantVersion;
                token.SerialNumber =
                    serialNumber;

                // Throws NullReferenceException if no creator was registered.
                using (Stream tokenStream =
                    s_tokenCreator(variant, serialNumber))
                {
                    // A null stream from the creator leaves a file with core properties but no
                    // parts, and Create returns false.
                    if (tokenStream != null)
                    {
                        // The file is reopened separately from the token instance. This package is
                        // closed at the end of its block, before the token's Dispose reopens the
                        // same file to write the properties.
                        using (Package package =
                            Package.Open(fileName,
                                         FileMode.Open,
                                         FileAccess.ReadWrite))
                        {
                            // Copy raw token to package
                            using (
                                Stream packageStream =
                                    package.CreatePart(
                                        s_tokenPackagePartUri,
                                        s_tokenContentType,
                                        CompressionOption.Maximum).
                                        GetStream(
                                            FileMode.Create,
                                            FileAccess.Write))
                            {
                                using (
                                    BinaryWriter writer =
                                        new BinaryWriter(packageStream))
                                {
                                    // Layout of the token part: a 4-byte version followed by the
                                    // raw token. ReadDataSet reads the version back and copies
                                    // everything after it.
                                    writer.Write(s_currentTokenVersion);
                                    // Copy token to package
                                    tokenStream.Seek(
                                        0,
                                        SeekOrigin.Begin);
                                    // Rewinding first means the whole token is copied, regardless
                                    // of where the creator left the stream position.
                                    tokenStream.CopyTo(packageStream);
                                }
                            }
                            // Copy variant data (digest, signatures et al)
                            // to package
                            using (
                                Stream dataStream =
                                    package.CreatePart(
                                        s_dataPackagePartUri,
                                        s_dataContentType,
                                        CompressionOption.Maximum).
                                        GetStream(FileMode.Create,
                                                  FileAccess.Write))
                            {
                                // When the variant has no properties stream, this part is left
                                // empty. A later Open of that file then fails while reading the
                                // properties version.
                                WritePropertiesStream(
                                    dataStream,
                                    variant,
                                    cryptoServiceProvider);
                            }
                        }

                        // True means both parts were written. The core properties are written
                        // afterwards, when the token is disposed.
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Registers the function used to create tokens based on a
        /// package and serial number.
        /// </summary>
        /// <param name="creator">The creator function.</param>
        protected static void RegisterTokenCreator(
            Func<VariantPackage, int, Stream> creator)
        {
            if (creator == null)
            {
                throw new ArgumentNullException("creator");
            }

            // A later registration replaces the earlier one for every instance, since the field is
            // static.
            s_tokenCreator = creator;
        }

        /// <summary>
        /// Registers the function used to verify tokens.
        /// </summary>
        /// <param name="verification">
        /// The verification function.
        /// </param>
        protected static void RegisterTokenVerification(
            Func<Stream, string, Stream> verification)
        {
            if (verification == null)
            {
                throw new ArgumentNullException("verification");
            }

            // Like the creator, a single static verifier serves all instances.
            s_tokenVerification = verification;
        }

        /// <summary>
        /// Reads the variant data from the specified variant package.
        /// </summary>
        /// <param name="variant">The variant from which to read the data.</param>
        /// <returns>A stream which contains the variant data.</returns>
        protected static Stream ReadVariantData(VariantPackage variant)
        {
            if (variant == null)
            {
                throw new ArgumentNullException("variant");
            }

            // Exposes the variant's own data stream to subclasses, for example inside a registered
            // creator.
            return variant.ReadVariantDataStream();
        }

        /// <summary>
        /// Returns null when the token part's version is newer than this class supports. Otherwise
        /// the raw token, rewound to position 0, and the variant name go to the registered
        /// verifier, whose stream is returned.
        /// </summary>
        internal Stream ReadVerifiedVariantStream()
        {
            Stream tokenStream = ReadDataSet();
            if (tokenStream == null)
            {
                return null;
            }

            return s_tokenVerification(tokenStream, VariantName);
        }

        /// <summary>
        /// Reads signed variant properties from the stream.
        /// </summary>
        /// <returns>
        /// The variant properties.
        /// </returns>
        public VariantProperties ReadVerifiedVariantProperties()
        {
            // Returns the properties loaded at open time. No signature check happens here, since
            // verification already ran in ReadPropertiesStream.
            return m_variantProperties;
        }

        /// <summary>
        /// Reads the set of data added to the token.
        /// </summary>
        /// <returns>The stream containing all data added to the token.</returns>
        public Stream ReadDataSet()
        {
            // Reopens the package on every call, so each call returns a new independent
            // MemoryStream that the caller owns.
            Stream result = null;

            // Create a new package
            using (Package package = OpenPackage())
            {
                // Open the token part
                using (
                    Stream tokenStream =
                        package.GetPart(s_tokenPackagePartUri).
                                GetStream(FileMode.Open,
                                          FileAccess.Read))
                {
                    using (
                        BinaryReader reader =
                            new BinaryReader(
                                tokenStream))
                    {
                        // Any stored version up to the current one is accepted. A newer version
                        // leaves result null, and the caller receives null.
                        if (reader.ReadInt32() <= s_currentTokenVersion)
                        {
                            // Copy raw token to stream
                            long position = tokenStream.Position;
                            result       =
                                new MemoryStream();
                            // Copies the bytes remaining after the version prefix. For example, a
                            // 104-byte part read from position 4 yields a 100-byte stream.
                            tokenStream.CopySectionTo(
                                result,
                                tokenStream.Length - position);
                            result.Seek(
                                0,
                                SeekOrigin.Begin);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads version number and variant name.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if reading is successful;
        /// otherwise <see langword="false"/>.
        /// </returns>
        private bool ReadProperties()
        {
            // Stays false unless the data part exists, which the Open branch of the constructor
            // turns into an IOException.
            bool result = false;

            // Create a new package
            using (Package package = OpenPackage())
            {
                VariantName =
                    package.PackageProperties.Title;
                // Both Version and Revision must be present and well formed here. A missing or
                // malformed value throws, rather than being skipped as in Open(Stream).
                VariantVersion =
                    new Version(package.PackageProperties.Version);
                MetadataName =
                    package.PackageProperties.Identifier;
                MetadataDisplayName =
                    package.PackageProperties.Subject;
                Description =
                    package.PackageProperties.Description;
                SerialNumber =
                    int.Parse(
                        package.PackageProperties.Revision,
                        CultureInfo.InvariantCulture);

                // Store variant properties if a properties token
                // was found
                if (package.PartExists(s_dataPackagePartUri))
                {
                    using (
                        Stream tokenStream =
                            package.GetPart(s_dataPackagePartUri).
                                    GetStream(
                                        FileMode.Open,
                                        FileAccess.Read))
                    {
                        using (BinaryReader reader = new BinaryReader(tokenStream))
                        {
                            // The data part is verified with a newly built DSA provider. A bad
                            // signature still counts as a successful read, with empty properties.
                            m_variantProperties =
                                ReadPropertiesStream(
                                    tokenStream,
                                    s_dsaProvider);
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every caller disposes the returned package, so the file is open only for the duration of
        /// each individual read or write.
        /// </summary>
        private Package OpenPackage()
        {
            return Package.Open(
                m_fileName, m_fileMode, m_fileAccess);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the variant.
        /// </summary>
        /// <value>The name of the variant.</value>
        public string VariantName { get; private set; }

        /// <summary>
        /// Gets the variant version.
        /// </summary>
        /// <value>The variant version.</value>
        public Version VariantVersion { get; private set; }

        /// <summary>
        /// Gets the metadata name of the variant, this value corresponds
        /// to the base name of the configuration file.
        /// </summary>
        /// <value>The name of the metadata.</value>
        public string MetadataName { get; private set; }

        /// <summary>
        /// Gets the display name of the metadata.
        /// </summary>
        /// <value>The display name of the metadata.</value>
        public string MetadataDisplayName { get; private set; }

        /// <summary>
        /// Gets the description of the variant.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the serial number of the variant.
        /// </summary>
        /// <value>The serial number.</value>
        public int SerialNumber { get; private set; }

        /// <summary>
        /// Gets the file extension with preceding period for
        /// capabilities tokens.
        /// </summary>
        /// <value>The file extension with period.</value>
        public static string FileExtensionWithPeriod => ".token";

        #endregion

        #region Overrides

        /// <summary>
        /// Copies the token to the specified stream.
        /// </summary>
        /// <param name="stream">The stream to which to copy the token.</param>
        public void CopyTo(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Copies the whole package file, including core properties and both parts, not just
            // the raw token bytes.
            using (Stream tokenFileStream =
                File.Open(m_fileName, FileMode.Open, FileAccess.Read))
            {
                tokenFileStream.Seek(0, SeekOrigin.Begin);
                tokenFileStream.CopyTo(stream);
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Constucts a DSA provider from public key material.
        /// </summary>
        /// <returns>A DSA provider.</returns>
        private static DSACryptoServiceProvider CreateDSAProvider()
        {
            // Builds a new provider from s_publicKeyData each time. The s_dsaProvider property
            // calls this on every access.
            DSACryptoServiceProvider result = new DSACryptoServiceProvider();
            // Set key material
            result.ImportCspBlob(s_publicKeyData);
            return result;
        }

        /// <summary>
        /// Layout written: Int32 properties version, Int32 signature length, the signature bytes,
        /// then the properties bytes. ReadPropertiesStream expects exactly this order.
        /// </summary>
        private static void WritePropertiesStream(
            Stream                  stream,
            VariantPackage          package,
            DSACryptoServiceProvider provider)
        {
            Stream propertiesStream =
                package.ReadVariantPropertiesStream();

            // When the variant has no properties, nothing is written, leaving the data part empty.
            if (propertiesStream != null)
            {
                // Create hash on properties
                using (SHA1Managed hashAlgorithm = new SHA1Managed())
                {
                    // The hash covers the bytes from the current position to the end. Remembering
                    // the position lets the same bytes be copied after hashing, so the properties
                    // stream must be seekable.
                    long position = propertiesStream.Position;
                    byte[] hash = hashAlgorithm.ComputeHash(propertiesStream);
                    // Sign hash
                    byte[] signature = provider.CreateSignature(hash);
                    // The writer is left undisposed, so the part stream stays open for the
                    // properties copy below. The writer's Int32 and byte-array writes go straight
                    // to the stream, so they come before the copied bytes.
                    BinaryWriter writer = new BinaryWriter(stream);
                    // Write version number
                    writer.Write(s_currentPropertiesVersion);
                    // Write signature length followed by signature itself
                    writer.Write(signature.Length);
                    writer.Write(signature);
                    propertiesStream.Seek(position, SeekOrigin.Begin);
                    propertiesStream.CopyTo(stream);
                }

                // The properties stream obtained from the variant is owned here and released after
                // copying.
                propertiesStream.Dispose();
            }
        }

        /// <summary>
        /// Reads the layout written by WritePropertiesStream. Properties are loaded only when the
        /// SHA-1 hash of the remaining bytes verifies against the stored signature. Disposing the
        /// reader also closes the passed stream.
        /// </summary>
        private static VariantProperties ReadPropertiesStream(
            Stream                  stream,
            DSACryptoServiceProvider provider)
        {
            // Returned unread whenever the version is newer, or the signature fails, so callers
            // never receive null from this method.
            VariantProperties result = new VariantProperties();
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Read version
                if (reader.ReadInt32() <= s_currentPropertiesVersion)
                {
                    // Read signature length and signature
                    int length = reader.ReadInt32();
                    // The length read just before this line decides how many bytes are taken as
                    // the signature. A short stream returns fewer bytes, which then fail
                    // verification.
                    byte[] signature = reader.ReadBytes(length);

                    // Create hash
                    using (SHA1Managed hashAlgorithm = new SHA1Managed())
                    {
                        // Hashing reads to the end of the stream, so the position is saved here
                        // and the stream is rewound to it before the properties are parsed.
                        long position = stream.Position;
                        // Create hash over variant properties
                        byte[] hash = hashAlgorithm.ComputeHash(stream);
                        // Verify signature
                        if (provider.VerifySignature(hash, signature))
                        {
                            // If the signature is OK, read properties
                            stream.Seek(position, SeekOrigin.Begin);
                            // Parsing starts at the first properties byte, directly after the
                            // signature.
                            result.Read(stream);
                        }
                    }
                }
            }

            return result;
        }

        #endregion
    }
}

namespace Qualefen.Chp.CodePackage
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Windows.Markup;
    using System.Xml;
    using DordaVio.Diagnostics;
    using Qualefen.Chp.CodePackage.Metadata;

    /// <summary>
    /// This helper can read and write code packages which contain code and related files used by the Toolset, Rover and SVIP.
    /// </summary>
    /// <remarks>This wraps the Open Packaging Conventions type used to read the file.</remarks>
    public class CodePackage : ICodePackage, IDisposable
    {
        /// <summary>
        /// Dictionary to act as cache of all content to avoid locking it while we hold it.
        /// </summary>
        protected Dictionary<string, Stream> m_displayNameToStream = null;

        /// <summary>
        /// Metadata File stream, useful for sending on to standalone applications
        /// </summary>
        protected Stream m_metadataFileStream = null;

        /// <summary>
        /// The code package manifest is used to represent the Package
        /// </summary>
        protected ICodePackageManifest m_codePackageManifest = null;

        /// <summary>
        /// Path to disclaimer file.
        /// </summary>
        protected string m_disclaimerFilePath = null;

        /// <summary>
        /// Path to prerequisites file.
        /// </summary>
        protected string m_prerequisitesFilePath = null;

        /// <summary>
        /// Version of toolset to check for when loading.
        /// </summary>
        private System.Version m_currentToolsetVersion = null;

        /// <summary>
        /// Stream for disclaimer file.
        /// </summary>
        protected Stream m_disclaimerFileStream = null;

        /// <summary>
        /// Stream for prerequisites file.
        /// </summary>
        protected Stream m_prerequisitesFileStream = null;

        /// <summary>
        /// A relative path within the OPC Package that is reserved for this purpose.
        /// </summary>
        protected const string ContentPartName = "content.xaml";

        /// <summary>
        /// The main device root directory name.
        /// </summary>
        protected const string MainDeviceRootName = "MainDevice";

        /// <summary>
        /// The ancillary devices root directory name.
        /// </summary>
        protected const string AncillaryDevicesRootName = "AncillaryDevices";

        /// <summary>
        /// The code package extension.
        /// </summary>
        protected const string PackageExtension = ".toolset";

        /// <summary>
        /// Code loading namespace in the manifest for Toolset Core.
        /// </summary>
        protected const string OldCodeLoadingManifestNamespace = "clr-namespace:DordaVio.Toolset.Ethernet.CodeLoading;assembly=DordaVio.Toolset.Ethernet";

        /// <summary>
        /// Code loading namespace that will be present in the manifest for the spun out Code Package project.
        /// </summary>
        protected const string NewCodeLoadingManifestNamespace = "clr-namespace:Qualefen.Chp.CodePackage.CodeLoading;assembly=Qualefen.Chp.CodePackage";

        /// <summary>
        /// Compressions to the maximum extent possible. 
        /// </summary>
        protected const CompressionOption DefaultCompression = CompressionOption.Maximum;

        /// <summary>
        /// Code Package Source.
        /// </summary>
        protected const string s_source = "CodePackage";

        /// <summary>
        /// The types a content.xaml holds: the manifest and what it contains, as <see cref="Save"/> writes them.
        /// </summary>
        private static readonly Type[] s_manifestTypes =
        {
            typeof(CodePackageManifest), typeof(CodePackageContentCollection), typeof(BreakingChange), typeof(MetadataFile),
            typeof(CodeFiles), typeof(CodeFilesContentCollection), typeof(CodeFile), typeof(CodeFileContentCollection),
            typeof(Version), typeof(Components), typeof(ComponentsContentsCollection), typeof(Component),
            typeof(Dependencies), typeof(DependenciesContentsCollection), typeof(Dependency),
            typeof(PCFiles), typeof(PCFilesContentCollection), typeof(PCFile)
        };

        /// <summary>
        /// Creates a CodePackage from a stream. 
        /// </summary>
        public static bool TryLoad(Stream packageStream, System.Version currentToolsetVersion, out CodePackage codePackage, out System.Version minimumToolsetVersion)
        {
            if (packageStream == null)
            {
                throw new ArgumentNullException(nameof(packageStream));
            }

            codePackage = null;
            minimumToolsetVersion = null;

            try
            {
                using (var zipPackage = Package.Open(packageStream))
                {
                    if (System.Version.TryParse(zipPackage.PackageProperties.Version, out minimumToolsetVersion))
                    {
                        // Only pull CodePackageManifest if we meet the minimum toolset version requirement
                        var manifest = GetCodePackageManifest(currentToolsetVersion, minimumToolsetVersion, zipPackage);
                        if (manifest != null)
                        {
                            codePackage = new CodePackage(manifest, zipPackage, currentToolsetVersion);
                        }
                    }
                    else
                    {
                        FileStream fileStream;
                        if ((fileStream = packageStream as FileStream) != null)
                        {
                            Log.Add(Severity.Error, s_source, "No valid minimum Toolset version set in " + fileStream.Name);
                        }
                        else
                        {
                            Log.Add(Severity.Error, s_source, "No valid minimum Toolset version set.");                        
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is FileFormatException || exception is InvalidOperationException)
            {
                FileStream fileStream;
                if ((fileStream = packageStream as FileStream) != null)
                {
                    Log.Add(Severity.Error, s_source, "Unable to open corrupt file: " + fileStream.Name);
                }
                else
                {
                    Log.Add(Severity.Error, s_source, "Unable to open corrupt file");
                }
            }

            return codePackage != null;
        }

        /// <summary>
        /// Retrieves the code package manifest.
        /// </summary>
        protected static ICodePackageManifest GetCodePackageManifest(System.Version currentVersion, System.Version minimumToolsetVersion, Package zipPackage)
        {
            ICodePackageManifest codePackageManifest = null;
            if (currentVersion >= minimumToolsetVersion)
            {
                using (var contentStream = zipPackage.GetPart(new Uri("/content.xaml", UriKind.Relative)).GetStream(FileMode.Open))
                {
                    object root = AllowedTypesXamlReader.Load(contentStream, typeof(CodePackageManifest).Assembly, s_manifestTypes.Contains);
                    if (root == null)
                    {
                        throw new CodePackageException("No root found in content.xaml");
                    }

                    codePackageManifest = root as ICodePackageManifest;
                    if (codePackageManifest == null)
                    {
                        throw new CodePackageException("No CodePackageManifest in root of content.xaml");
                    }
                }
            }

            return codePackageManifest;
        }

        /// <summary>
        /// Creates an empty Code Package.
        /// </summary>
        protected CodePackage()
        {
        }  

        /// <summary>
        /// Creates a Code Package
        /// </summary>
        protected CodePackage(ICodePackageManifest codePackageManifest, string disclaimerFilePath, string prerequisitesFilePath, string rootFolder)
        {
            m_displayNameToStream = new Dictionary<string, Stream>();
            m_disclaimerFilePath = disclaimerFilePath;
            m_prerequisitesFilePath = prerequisitesFilePath;
            this.m_codePackageManifest = codePackageManifest;
            this.LoadContentsFromDisk(rootFolder);
            this.SetProperties();
        }

        /// <summary>
        /// Creates a Code Package from the package stream
        /// </summary>
        protected CodePackage(ICodePackageManifest codePackageManifest, Package package, System.Version currentToolsetVersion)
        {
            m_displayNameToStream = new Dictionary<string, Stream>();
            m_currentToolsetVersion = currentToolsetVersion;
            this.m_codePackageManifest = codePackageManifest;
            this.LoadPartsFromPackage(package);
            this.LoadProperties(package);
        }

        /// <summary>
        /// Release resources held in IDisposable objects
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Actual dispose implementation.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_metadataFileStream != null)
                {
                    m_metadataFileStream.Dispose();
                    m_metadataFileStream = null;
                }

                if (m_disclaimerFileStream != null)
                {
                    m_disclaimerFileStream.Dispose();
                    m_disclaimerFileStream = null;
                }

                if (m_prerequisitesFileStream != null)
                {
                    m_prerequisitesFileStream.Dispose();
                    m_prerequisitesFileStream = null;
                }

                if (m_displayNameToStream != null)
                {
                    foreach (Stream s in m_displayNameToStream.Values)
                    {
                        s.Dispose();
                    }

                    m_displayNameToStream = null;
                }
            }
        }

        /// <summary>
        /// Create a code package from a a code package manifest and root folder.
        /// </summary>
        /// <param name="codePackageManifest">The code package manifest.</param>
        /// <param name="rootFolder">The root folder.</param>
        /// <returns>A code package.</returns>
        /// <exception cref="ArgumentNullException"/>
        public static CodePackage Create(
            ICodePackageManifest codePackageManifest, 
            string rootFolder)
        {
            if (codePackageManifest == null)
            {
                throw new ArgumentNullException(nameof(codePackageManifest));
            }

            return new CodePackage(codePackageManifest, null, null, rootFolder);
        }

        /// <summary>
        /// Create a code package from a a code package manifest, optional disclaimer file, and root folder.
        /// </summary>
        /// <param name="codePackageManifest">The code package manifest.</param>
        /// <param name="disclaimerFilePath">The disclaimer file path.</param>
        /// <param name="prerequisitesFilePath">The prerequisites file path.</param>
        /// <param name="rootFolder">The root folder.</param>
        /// <returns>A code package.</returns>
        /// <exception cref="ArgumentNullException"/>
        public static CodePackage Create(
            ICodePackageManifest codePackageManifest,
            string disclaimerFilePath,
            string prerequisitesFilePath,
            string rootFolder)
        {
            if (codePackageManifest == null)
            {
                throw new ArgumentNullException(nameof(codePackageManifest));
            }

            return new CodePackage(codePackageManifest, disclaimerFilePath, prerequisitesFilePath, rootFolder);
        }

        /// <summary>
        /// Saves the Package to a file stream
        /// </summary>
        public void Save(string outputFilePath)
        {
            using (var zipPackage = System.IO.Packaging.Package.Open(outputFilePath, FileMode.Create))
            {
                foreach (CodeFile codeFile in m_codePackageManifest.CodeFiles)
                {
                    var fileName = Path.GetFileName(codeFile.Path);

                    string partStr;
                    if (string.IsNullOrEmpty(codeFile.AncillaryDevice))
                    {
                        partStr = string.Format(
                            CultureInfo.InvariantCulture,
                            "/{0}/{1}/{2}",
                            MainDeviceRootName,
                            codeFile.Section,
                            fileName);
                    }
                    else
                    {
                        partStr = string.Format(
                            CultureInfo.InvariantCulture,
                            "/{0}/{1}/{2}/{3}",
                            AncillaryDevicesRootName,
                            codeFile.AncillaryDevice,
                            codeFile.Section,
                            fileName);
                    }

                    partStr = ConvertToOpcCompatibleString(partStr);
                    Uri partUri = new Uri(partStr, UriKind.Relative);

                    using (
                        var outputStream =
                            zipPackage.CreatePart(partUri, "application/octet-stream", DefaultCompression)
                            .GetStream(FileMode.Create, FileAccess.Write))
                    {
                        var codeBinaryStream = this.m_displayNameToStream[codeFile.DisplayName];
                        codeBinaryStream.Seek(0, System.IO.SeekOrigin.Begin);
                        codeBinaryStream.CopyTo(outputStream);
                    }

                    codeFile.Path = partStr;
                }

                foreach (PCFile pcFile in m_codePackageManifest.PCFiles)
                {
                    var fileName = Path.GetFileName(pcFile.Path);

                    var partStr = "/" + fileName;

                    partStr = ConvertToOpcCompatibleString(partStr);

                    Uri partUri = new Uri(partStr, UriKind.Relative);
                    using (
                        var outputStream =
                            zipPackage.CreatePart(partUri, "application/octet-stream", DefaultCompression)
                            .GetStream(FileMode.Create, FileAccess.Write))
                    {
                        var pcFileStream = m_displayNameToStream[pcFile.DisplayName];
                        pcFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                        pcFileStream.CopyTo(outputStream);
                    }

                    pcFile.Path = partStr;
                }

                // If there is a disclaimer file, then write it as well.
                if (this.m_disclaimerFileStream != null)
                {
                    using (
                        var outputStream =
                            zipPackage.CreatePart(s_disclaimerPathUri, "application/octet-stream", DefaultCompression)
                            .GetStream(FileMode.Create, FileAccess.Write))
                    {
                        this.m_disclaimerFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                        this.m_disclaimerFileStream.CopyTo(outputStream);
                    }
                }

                // If there is a prerequisites file, then write it as well.
                if (this.m_prerequisitesFileStream != null)
                {
                    using (
                        var outputStream =
                            zipPackage.CreatePart(s_prerequisitesPathUri, "application/octet-stream", DefaultCompression)
                            .GetStream(FileMode.Create, FileAccess.Write))
                    {
                        this.m_prerequisitesFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                        this.m_prerequisitesFileStream.CopyTo(outputStream);
                    }
                }

                Uri contentPartUri = new Uri("/content.xaml", UriKind.Relative);
                PackagePart contentPart = zipPackage.CreatePart(contentPartUri, "text/xml", DefaultCompression);

                var xmlSettings = new System.Xml.XmlWriterSettings() { Indent = true };
                using (XmlWriter writer = XmlWriter.Create(contentPart.GetStream(FileMode.Create, FileAccess.Write), xmlSettings))
                {
                    XamlWriter.Save(m_codePackageManifest, writer);
                }

                zipPackage.PackageProperties.Title = this.Properties.Title;
                zipPackage.PackageProperties.Description = this.Properties.Description;
                zipPackage.PackageProperties.Version = this.Properties.MinimumToolsetVersion.ToString();
                if (this.Properties.MetadataName != null && this.Properties.MetadataVersion != null)
                {
                    zipPackage.PackageProperties.Subject = this.Properties.MetadataName;
                    zipPackage.PackageProperties.Revision = this.Properties.MetadataVersion.ToString();
                }
            }
        }

        /// <summary>
        /// For a given binary return its stream.
        /// </summary>
        public Stream GetCodeStream(ICodeFile codeFile)
        {
            if (codeFile == null)
            {
                throw new ArgumentNullException(nameof(codeFile));
            }

            Stream target = null;
            if (m_displayNameToStream.TryGetValue(codeFile.DisplayName, out target))
            {
                target = CopyToReadOnlyStream(target);
            }

            return target;
        }

        /// <summary>
        /// For a given binary return its stream.
        /// </summary>
        public Stream GetPCFileStream(IPCFile pcFile)
        {
            if (pcFile == null)
            {
                throw new ArgumentNullException(nameof(pcFile));
            }

            Stream target = null;
            if (m_displayNameToStream.TryGetValue(pcFile.DisplayName, out target))
            {
                target = CopyToReadOnlyStream(target);
            }

            return target;
        }

        /// <summary>
        /// Gets the package manifest that describes the package.
        /// </summary>
        public ICodePackageManifest Manifest
        {
            get
            {
                return m_codePackageManifest;
            }
        }

        /// <summary>
        /// Gets the properties of this package.
        /// </summary>
        public ICodePackageProperties Properties
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the code package file extension including the period.
        /// </summary>
        public static string FileExtensionWithPeriod
        {
            get { return ".code"; }
        }

        /// <summary>
        /// Gets the Disclaimer for this CodePackage, if one exists.
        /// </summary>
        public string Disclaimer
        {
            get;
            private set;
        }

        public Prerequisite Prerequisite
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets whether or not this Code Package is compatible with the current version of the Toolset.
        /// </summary>
        public bool IsCompatible
        {
            get
            {
                return this.Properties.MinimumToolsetVersion <= m_currentToolsetVersion;
            }
        }

        public bool VersionMeetsPrerequisites(System.Version version)
        {
            bool versionMeetsPrerequisites = false;

            // If the version is invalid, or unsepecified, allow load.
            if(this.Prerequisite != null)
            {
                versionMeetsPrerequisites = (version >= this.Prerequisite.MinVersion && version <= this.Prerequisite.MaxVersion);
            }
            else
            {
                versionMeetsPrerequisites = true;
            }

            return versionMeetsPrerequisites;
        }

        public bool VersionMeetsPrerequisites(string version)
        {
            bool versionMeetsPrerequisites = false;

            System.Version deviceVersion = null;

            if(System.Version.TryParse(version, out deviceVersion))
            {
                versionMeetsPrerequisites = this.VersionMeetsPrerequisites(deviceVersion);
            }
            
            return versionMeetsPrerequisites;
        }

        /// <summary>
        /// Helper for creating compliant URIs.
        /// </summary>
        protected static string ConvertToOpcCompatibleString(string value)
        {
            return value.Replace(' ', '_');
        }

        /// <summary>
        /// Loads code and pc file content from disk.
        /// </summary>
        private void LoadContentsFromDisk(string rootFolder)
        {
            foreach (CodeFile codeFile in m_codePackageManifest.CodeFiles)
            {
                m_displayNameToStream.Add(codeFile.DisplayName, new FileStream(Path.Combine(rootFolder, codeFile.Path), FileMode.Open, FileAccess.Read));
            }

            foreach (PCFile pcFile in m_codePackageManifest.PCFiles)
            {
                m_displayNameToStream.Add(pcFile.DisplayName, new FileStream(Path.Combine(rootFolder, pcFile.Path), FileMode.Open, FileAccess.Read));
            }

            if (m_codePackageManifest.MetadataFile != null)
            {
                this.m_metadataFileStream = new FileStream(Path.Combine(rootFolder, m_codePackageManifest.MetadataFile.Path), FileMode.Open, FileAccess.Read);
            }            

            if (!string.IsNullOrEmpty(m_disclaimerFilePath))
            {
                this.m_disclaimerFileStream = new FileStream(m_disclaimerFilePath, FileMode.Open, FileAccess.Read);
            }

            if (!string.IsNullOrEmpty(m_prerequisitesFilePath))
            {
                this.m_prerequisitesFileStream = new FileStream(m_prerequisitesFilePath, FileMode.Open, FileAccess.Read);
            }
        }

        protected void LoadPartsFromPackage(Package package)
        {
            foreach (CodeFile codeFile in m_codePackageManifest.CodeFiles)
            {
                using (Stream codeBinary = package.GetPart(new Uri(codeFile.Path, UriKind.Relative)).GetStream(FileMode.Open))
                {
                    m_displayNameToStream.Add(codeFile.DisplayName, CopyToReadOnlyStream(codeBinary));
                }
            }

            foreach (PCFile pcFile in m_codePackageManifest.PCFiles)
            {
                using (Stream pcBinary = package.GetPart(new Uri(pcFile.Path, UriKind.Relative)).GetStream(FileMode.Open))
                {
                    m_displayNameToStream.Add(pcFile.DisplayName, CopyToReadOnlyStream(pcBinary));
                }
            }

            if (package.PartExists(s_disclaimerPathUri))
            {
                using (StreamReader reader = new StreamReader(package.GetPart(s_disclaimerPathUri).GetStream(FileMode.Open)))
                {
                    this.Disclaimer = reader.ReadToEnd();
                }
            }

            if (package.PartExists(s_prerequisitesPathUri))
            {
                using (StreamReader reader = new StreamReader(package.GetPart(s_prerequisitesPathUri).GetStream(FileMode.Open)))
                {
                    var deviceType = reader.ReadLine();
                    var min = System.Version.Parse(reader.ReadLine());
                    var max = System.Version.Parse(reader.ReadLine());
                    this.Prerequisite = new Prerequisite(deviceType, min, max);
                } 
            }
        }

        protected static Stream CopyToReadOnlyStream(Stream source)
        {
            source.Position = 0;

            var buffer = new byte[source.Length];
            int offset = 0;
            int read;
            while (offset < buffer.Length && (read = source.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                offset += read;
            }

            return new MemoryStream(buffer, false);
        }

        /// <summary>
        /// Sets the Properties from the metadata package, or from the manifest when there is none.
        /// </summary>
        private void SetProperties()
        {
            //Get the PC file ending in .toolset
            var pcFile = m_codePackageManifest.PCFiles.FirstOrDefault(p => ((PCFile)p).Path.EndsWith(PackageExtension, StringComparison.OrdinalIgnoreCase)) as PCFile;
            var distinctAncillaryDevices = this.m_codePackageManifest.CodeFiles.Where(a => !string.IsNullOrEmpty(a.AncillaryDevice)).Select(a => a.AncillaryDevice).Distinct().ToList();

            if (pcFile != null && !string.IsNullOrEmpty(pcFile.Path))
            {
                var metadataPackageStream = GetPCFileStream(pcFile);
                var metadataPackageInfo = MetadataPackageReaderHelper.ReadProperties(MetadataPackageReaderHelper.OpenPackage(metadataPackageStream));
                this.Properties = new CodePackageProperties(this.m_codePackageManifest.Title, this.m_codePackageManifest.Description, metadataPackageInfo.MinVersion, metadataPackageInfo.MetafileName, metadataPackageInfo.Version, new System.Collections.ObjectModel.Collection<string>(distinctAncillaryDevices));
            }
            else
            {
                // No metadata package (a firmware-only package): the manifest gives the minimum Toolset version.
                System.Version.TryParse((m_codePackageManifest as CodePackageManifest)?.MinimumToolsetVersion, out System.Version minimumToolsetVersion);
                this.Properties = new CodePackageProperties(this.m_codePackageManifest.Title, this.m_codePackageManifest.Description, minimumToolsetVersion, null, null, new System.Collections.ObjectModel.Collection<string>(distinctAncillaryDevices));
            }
        }

        /// <summary>
        /// Template Method for allowing derived classes to load file properties properly.
        /// </summary>
        protected virtual void OnLoadProperties(Package package, List<string> auxiliaryDevices)
        {
            this.Properties = new CodePackageProperties(package.PackageProperties.Title, package.PackageProperties.Description, new System.Version(package.PackageProperties.Version), package.PackageProperties.Subject, package.PackageProperties.Revision, new System.Collections.ObjectModel.Collection<string>(auxiliaryDevices));
        }

        private void LoadProperties(Package package)
        {
            var distinctAncillaryDevices = this.m_codePackageManifest.CodeFiles.Where(a => !string.IsNullOrEmpty(a.AncillaryDevice)).Select(a => a.AncillaryDevice).Distinct().ToList();
            this.OnLoadProperties(package, distinctAncillaryDevices);
        }

        /// <summary>
        /// Uri for the Disclaimer Part.
        /// </summary>
        protected static Uri s_disclaimerPathUri = new Uri("/Disclaimer", UriKind.Relative);

        /// <summary>
        /// Uri for the Prerequisites Part.
        /// </summary>
        protected static Uri s_prerequisitesPathUri = new Uri("/Prerequisites", UriKind.Relative);
    }

    /// <summary>
    /// Exception thrown if an error occurs when creating/saving/loading a related group of files.
    /// </summary>
    [Serializable]
    public class CodePackageException : Exception
    {
        /// <summary>
        /// Creates a new instance of a CodePackageException.
        /// </summary>
        public CodePackageException()
        {
        }

        /// <summary>
        /// Creates a new instance of a CodePackageException.
        /// </summary>
        public CodePackageException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of a CodePackageException.
        /// </summary>
        public CodePackageException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Creates a new instance of a CodePackageException.
        /// </summary>
        protected CodePackageException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}

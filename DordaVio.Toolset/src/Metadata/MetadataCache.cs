/*
 * Keeps an on-disk cache of extracted metadata packages under one root folder and an in-memory
 * index of it. Each base metadata version gets a "<name>_<version>" directory with a
 * binary-serialized "info" file, and each auto-coding project/model gets its own directory with a
 * "modelInfo" file. The constructor rebuilds the index by scanning those directories. Update,
 * UpdateFromStream and EnsureMetadataIsCached extract new packages and write the info files, and a
 * FileSystemWatcher adds info files that appear later, including ones this instance writes itself.
 * Lookups map keys to folders, streams and compatibility data, and GetAppDomainForKey lazily
 * builds a per-key AppDomain (or reuses the current one) holding a MetadataContext. All index
 * dictionaries share m_lock, and MetadataAdded is always posted through the dispatcher captured at
 * construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Class that caches and manages Toolset setups
    /// </summary>
    public class MetadataCache : IMetadataCache, IEnumerateCachedMetadataKeys, IMetadataCompatibility, IDisposable
    {
        /// <summary>
        /// Instantiated inside each separate metadata AppDomain through CreateInstanceAndUnwrap, so
        /// its constructor runs in that domain: it opens a per-domain XML log, starts Log there and
        /// records unhandled exceptions of that domain. The cache only holds a remoting proxy to
        /// it, registers that proxy with its sponsor so the lease stays alive, and disposes it when
        /// the cache is disposed, which ends logging inside the domain.
        /// </summary>
        private class AppDomainCoreServices : MarshalByRefObject, IDisposable
        {
            /// <summary>
            /// Owned by this instance and disposed only on the Dispose(true) path, after Log.End so
            /// that no entry is written to a closed writer.
            /// </summary>
            private readonly XmlLogWriter m_logWriter;
            private const string s_logSource = "MetadataAppDomain";

            /// <summary>
            /// Runs inside the new AppDomain. The log name is built from the key, so for example a
            /// non-auto-coding key named Dev gets "Dev" followed by a space and the fully formatted
            /// four-part version.
            /// </summary>
            public AppDomainCoreServices(MetadataKey key, string relativePathToLogs)
            {
                var logName = string.Empty;
                var version = VersionInfoHelper.FormatFullVersionNumber(key.MetadataVersion.Major, key.MetadataVersion.Minor,
                                                                        key.MetadataVersion.Build,
                                                                        key.MetadataVersion.Revision);
                // Auto-coding keys also append the project name and the model major version, so
                // two auto-coding domains over the same base metadata write to different logs.
                if (key.IsAutoCoding)
                    logName = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", key.MetadataName, version,
                                            key.AutoCodingKey.ProjectName, key.AutoCodingKey.ModelVersion.Major);
                else logName = string.Format(CultureInfo.InvariantCulture, "{0} {1}", key.MetadataName, version);
                m_logWriter = XmlLogWriterFactory.Create(relativePathToLogs, logName, true);

                // Log.Start must come before the first Log.Add in this domain, so the creation
                // entry below is the first one written.
                Log.Start();
                Log.Add(Severity.Info, s_logSource, "Creating '{0}' {1}", key.MetafileName, key.AssemblyVersion);
                // AppDomain.CurrentDomain here is the metadata domain, because the constructor
                // executes there, so only exceptions on threads of that domain reach this handler.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }

            /// <summary>
            /// Standard dispose pattern; suppressing finalization means the finalizer only runs
            /// when Dispose was never called.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~AppDomainCoreServices()
            {
                this.Dispose(false);
            }

            /// <summary>
            /// Only the disposing path ends logging and releases the writer; the finalizer path
            /// does nothing, since other managed objects must not be touched during finalization.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                Contract.Ensures(disposing);

                if (disposing)
                {
                    Log.End();
                    m_logWriter.Dispose();
                }
            }

            /// <summary>
            /// Only writes a critical entry with the detailed description; it cannot stop the
            /// runtime from terminating the process after the event.
            /// </summary>
            private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
                string description = ((Exception)e.ExceptionObject).GetDetailedDescription();
                Log.Add(Severity.Critical, s_logSource, "An unhandled exception has occurred on a thread started in this AppDomain, " +
                    "details: {0}", description);
            }

            private static string MakeSuitableAsFileName(string value)
            {
                var invalidCharacters = Path.GetInvalidPathChars();
                foreach (var c in invalidCharacters)
                    value = value.Replace(c, '_');
                //Take this chance to make sure that the volume/directory separation characters are replaced.   
                value = value.Replace(Path.VolumeSeparatorChar, '_').Replace(Path.DirectorySeparatorChar, '_');
                return value;
            }
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="MetadataCache"/> class.
        /// </summary>
        /// <param name="rootCacheFolder">The directory which will be used to store the cache.</param>
        /// <param name="useSeparateAppDomains">Evaluates to <see langword="true"/> if separate AppDomains should be used for each metafile in the cache.</param>
        /// <param name="channelDatabase">A database of measurement channel properties.</param>
        /// <param name="deviceNameCache">The device name cache.</param>
        /// <param name="diagnosticOptions">The user-defined diagnostic options</param>
        /// <exception cref="ArgumentNullException"><paramref name="rootCacheFolder"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="deviceNameCache"/> is <see langword="null"/>.</exception>
        /// <exception cref="ConfigurationErrorsException">An error in the Toolset configuration (csproj.config) was found.</exception>
        /// <exception cref="UnauthorizedAccessException">Toolset does not have permission to access files or folders on disk (e.g.reading band file or creating directories).</exception>
        /// <exception cref="IOException">Failed to interact with disk (e.g. reading band file, or creating directories).</exception>

        public MetadataCache(string rootCacheFolder, bool useSeparateAppDomains,
                             IChannelDatabase channelDatabase, IDeviceNameCache deviceNameCache,
                             IDiagnosticOptions diagnosticOptions)
            : this(rootCacheFolder, useSeparateAppDomains, channelDatabase, deviceNameCache, diagnosticOptions, false)
        {

        }

        /// <summary>
        /// Constructs a new instance of the <see cref="MetadataCache"/> class.
        /// </summary>
        /// <param name="rootCacheFolder">The directory which will be used to store the cache.</param>
        /// <param name="useSeparateAppDomains">Evaluates to <see langword="true"/> if separate AppDomains should be used for each metafile in the cache.</param>
        /// <param name="channelDatabase">A database of measurement channel properties.</param>
        /// <param name="deviceNameCache">The device name cache.</param>
        /// <param name="diagnosticOptions">The user-defined diagnostic options</param>
        /// <param name="isCustomerToolset">Specifies if the Products.csproj.config should be read to obtain a list of supported metadata</param>
        /// <exception cref="ArgumentNullException"><paramref name="rootCacheFolder"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="deviceNameCache"/> is <see langword="null"/>.</exception>
        /// <exception cref="ConfigurationErrorsException">An error in the Toolset configuration (csproj.config) was found.</exception>
        /// <exception cref="UnauthorizedAccessException">Toolset does not have permission to access files or folders on disk (e.g.reading band file or creating directories).</exception>
        /// <exception cref="IOException">Failed to interact with disk (e.g. reading band file, or creating directories).</exception>
        public MetadataCache(string rootCacheFolder, bool useSeparateAppDomains,
                             IChannelDatabase channelDatabase, IDeviceNameCache deviceNameCache,
                             IDiagnosticOptions diagnosticOptions, bool isCustomerToolset)
        {
            // An empty folder name also throws ArgumentNullException, not ArgumentException;
            // channelDatabase and diagnosticOptions are not checked and may be null.
            if (string.IsNullOrEmpty(rootCacheFolder))
                throw new ArgumentNullException("rootCacheFolder");
            if (deviceNameCache == null)
                throw new ArgumentNullException("deviceNameCache");
            Contract.EndContractBlock();

            // Captures the dispatcher of the constructing thread; every MetadataAdded event and
            // the watcher's device-name registration are later posted to it, so that thread must
            // keep pumping messages.
            this.m_dispatcher = Dispatcher.CurrentDispatcher;

            // Options are loaded from "MetadataOptions.bin" in the hidden application file
            // location; they are disposed in Dispose and read by IsCompatible, GetAppDomainForKey
            // and EnsureMetadataIsCached.
            this.m_metadataOptions = new MetadataOptions(ApplicationDetails.GetHiddenFileLocation(s_metadataOptions),
                                                         isCustomerToolset);
            this.m_deviceNameCache = deviceNameCache;
            this.m_channelDatabase = channelDatabase;
            this.m_diagnosticOptions = diagnosticOptions;
            this.m_cacheRootFolder = rootCacheFolder;
            this.m_useSeparateAppdomains = useSeparateAppDomains;

            //Read-in any existing cached entries
            if (Directory.Exists(m_cacheRootFolder))
            {
                // Only top-level directories are scanned; each one is expected to be either a base
                // metadata directory holding "info" or an auto-coding directory holding
                // "modelInfo".
                var metadataDirectories = Directory.GetDirectories(m_cacheRootFolder, "*", SearchOption.TopDirectoryOnly);
                bool hasDuplicates = false;

                foreach (var directory in metadataDirectories)
                {
                    // A directory carrying the corrupt marker is deleted and skipped. If the
                    // deletion fails, the helper returns false and the directory is still read
                    // below like any other.
                    if (CleanCachedPackageIfCorrupt(directory))
                        continue; //Don't add corrupt metadata

                    // "info" takes precedence: when it exists the directory is treated as base
                    // metadata and "modelInfo" is never looked at.
                    var infoIsForMetadata = false;
                    string infoPath = Path.Combine(directory, s_infoFileName);
                    if (File.Exists(infoPath))
                    {
                        infoIsForMetadata = true;
                    }
                    else
                    {
                        infoPath = Path.Combine(directory, s_modelInfoFileName);
                    }

                    if (File.Exists(infoPath))
                    {
                        // FileShare.Read lets other readers open the same info file while this
                        // scan holds it.
                        using (Stream stream = File.Open(infoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (infoIsForMetadata)
                            {
                                MetadataKey key;
                                // Reads the key and whatever compatibility fields the file's
                                // format version contains; a malformed file throws here and aborts
                                // construction.
                                var metadataInfo = CreateMetadataInfoFromInfoFileStream(stream, out key);

                                lock (m_lock)
                                {
                                    // The first directory found for a key wins; later duplicates
                                    // are only logged, and the flag triggers a single message box
                                    // once the scan is complete.
                                    if (!m_cachedPackageFolders.ContainsKey(key))
                                    {
                                        m_cachedPackageFolders.Add(key, directory);
                                    }
                                    else
                                    {
                                        hasDuplicates = true;
                                        Log.Add(Severity.Warning, s_logSource, "Metadata for '{0}' in directory '{1}' has already been loaded from directory '{2}'",
                                                key, directory, m_cachedPackageFolders[key]);
                                    }

                                    // The info for a duplicate key is also dropped, so folder and
                                    // info always come from the same first directory.
                                    if (!m_cachedMetadataInfo.ContainsKey(key))
                                    {
                                        m_cachedMetadataInfo.Add(key, metadataInfo);
                                    }
                                }
                            }
                            else
                            {
                                // Only the leading AutoCodingKey of a "modelInfo" file is read;
                                // the format version written after it is ignored here.
                                var key = (AutoCodingKey)m_metadataKeyFormatter.Deserialize(stream);
                                lock (m_lock)
                                {
                                    if (!m_cachedAutoCodingFolders.ContainsKey(key))
                                    {
                                        m_cachedAutoCodingFolders.Add(key, directory);
                                    }
                                    else
                                    {
                                        hasDuplicates = true;
                                        Log.Add(Severity.Warning, s_logSource, "Metadata for '{0}' in directory '{1}' has already been loaded from directory '{2}'",
                                                key, directory, m_cachedAutoCodingFolders[key]);
                                    }
                                }
                            }
                        }
                    }
                    // Runs for every directory, so LastImportTime ends up as the newest info-file
                    // write time seen during the scan.
                    UpdateLastImportTime(File.GetLastWriteTimeUtc(infoPath));
                }

                if (hasDuplicates)
                {
                    // Shown on the constructing thread after the scan, so a cache with duplicates
                    // still finishes loading with the first entries kept.
                    MessageBox.Show(MetadataResources.Error_DuplicateEntriesInMetdataCache, ApplicationDetails.FullApplicationTitle,
                                   MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            else //Create the base cache folder
                Directory.CreateDirectory(this.m_cacheRootFolder);

            //Monitor for changes to the cache. When both files exist for a cached metadata, then the cache is valid.
            m_fileWatcher = new FileSystemWatcher(this.m_cacheRootFolder)
            {
                EnableRaisingEvents = true,
                IncludeSubdirectories = true
            };
            // Created events arrive on a thread-pool thread, which is why the handler takes m_lock
            // and marshals its notifications through the dispatcher.
            m_fileWatcher.Created += new FileSystemEventHandler(m_fileWatcher_Created);
        }

        /// <summary>
        /// Determine the product pre-release tag from the specified metadata.
        /// </summary>
        /// <remarks>If more than once pre-release tag exists in the metadata, then the first one is returned.</remarks>
        /// <param name="metadataKey">The metadata key.</param>
        /// <returns>Pre-release tag (or empty string)</returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataKey"/> is <see langword="null" />.</exception>
        private string DeterminePreReleaseTag(MetadataKey metadataKey)
        {
            // AddBaseMetadata calls this after registering the folder, because
            // GetMetadataFilesDirectory below throws KeyNotFoundException for a key not yet in
            // m_cachedPackageFolders.
            if (metadataKey == null)
                throw new ArgumentNullException(nameof(metadataKey));

            Log.Add(Severity.Debug, s_logSource, "Determining pre release tag");

            // What is stored is the deferred query built from EnumerateFiles and Concat, so the
            // runtime and executable directories are enumerated again each time the resolver
            // consumes it.
            if (!m_haveCachedAssemblyPaths)
            {
                // Find .net assemblies used to read the metdata.
                // Since these won't change while the application is running we can safely cache them.
                // Indeed, they have lazy loading wrapped around them.
                var netAssemblyPaths = Directory.EnumerateFiles(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                                                                "*.dll", SearchOption.AllDirectories);

                var executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var additionalAssemblyPaths = Directory.EnumerateFiles(executingDirectory, "*.dll");

                m_cachedAssemblyPaths = netAssemblyPaths.Concat(additionalAssemblyPaths);
                m_haveCachedAssemblyPaths = true;
            }

            // Only DLLs directly in the package contents directory of this key are inspected and
            // added to the resolver set.
            var assemblyPaths = Directory.EnumerateFiles(GetMetadataFilesDirectory(metadataKey), "*.dll");
            var assembliesToLoad = m_cachedAssemblyPaths.Concat(assemblyPaths);
            var preReleaseTag = string.Empty;

            // MetadataLoadContext reads attributes without executing code; its resolver needs the
            // runtime, the application's own DLLs and the package DLLs so that attribute types can
            // be resolved.
            using (var metadataLoadContext = new MetadataLoadContext(new PathAssemblyResolver(assembliesToLoad)))
            {
                string productName = string.Empty;

                // Stops at the first package assembly carrying DeviceDescriptionLocationAttribute,
                // whether or not that assembly also has a product attribute; other assemblies are
                // never examined.
                foreach (var path in assemblyPaths)
                {
                    var definedAttributes = CustomAttributeData.GetCustomAttributes(metadataLoadContext.LoadFromAssemblyPath(path));

                    if (definedAttributes.Any(item => item.Constructor.DeclaringType.FullName ==
                                                      "DordaVio.Toolset.Setups.DeviceDescriptionLocationAttribute"))
                    {
                        var productAttribute = definedAttributes.FirstOrDefault(item => item.Constructor.DeclaringType.FullName ==
                                                                                        typeof(AssemblyProductAttribute).FullName);

                        if (productAttribute == null)
                            break;

                        // The first constructor argument of AssemblyProductAttribute is the
                        // product string.
                        productName = (string)productAttribute.ConstructorArguments[0].Value;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(productName))
                {
                    // Example: "Widget (ALPHA.123 build)" splits on the parentheses into "Widget
                    // ", "ALPHA.123 build" and an empty string; the last non-empty part, split on
                    // spaces, gives "ALPHA.123". A name without parentheses yields a single part
                    // and leaves the tag empty.
                    var strings = productName.Split('(', ')');

                    if (strings.Length > 1)
                        preReleaseTag = strings.Last(s => !string.IsNullOrEmpty(s)).Split(' ').First();
                }
            }

            Log.Add(Severity.Debug, s_logSource, "Determined pre release tag");

            return preReleaseTag;
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Only the managed disposal path exists; this class has no finalizer, so suppressing
            // finalization only matters for derived types.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> if the instance is being disposed, <see langword="false"/> if the instance is being finalized.</param>
        private void Dispose(bool disposing)
        {
            Contract.Ensures(disposing || m_isDisposed);

            // Work is done once; later calls find m_isDisposed set and return without doing
            // anything.
            if (disposing && !m_isDisposed)
            {
                if (m_metadataOptions != null)
                {
                    Log.Add(Severity.Debug, s_logSource, "Disposing metadata options");
                    m_metadataOptions.Dispose();
                    m_metadataOptions = null;
                }

                // For each core-services proxy the sponsor is unregistered from its lease before
                // Dispose is called on it, which ends logging inside that metadata domain.
                foreach (var domain in m_appDomainCoreServices)
                {
                    ((ILease)domain.GetLifetimeService()).Unregister(m_sponsor);
                    domain.Dispose();
                }

                // Clearing the list prevents a second pass from touching proxies that are already
                // disposed.
                m_appDomainCoreServices.Clear();

                if (m_fileWatcher != null)
                {
                    // The handler is detached before the watcher is disposed, so no Created event
                    // reaches the handler during teardown.
                    m_fileWatcher.Created -= m_fileWatcher_Created;
                    m_fileWatcher.Dispose();
                    m_fileWatcher = null;
                }

                // Set last; the public methods that check this flag throw ObjectDisposedException
                // from then on.
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the store name used for cached metadata.
        /// </summary>
        public static string StoreName
        {
            get { return s_storeName; }
        }

        /// <summary>
        /// Gets the last time that the cache was updated.
        /// </summary>
        /// <remarks>
        /// If metadata is produced with the same pre-release tag as another package but on a later date, then this property may not reflect the time the metadata was produced.
        /// If AutoUpdateMetadata is true, this date is unreliable.
        /// </remarks>
        public DateTime LastImportTime { get; private set; }

        /// <summary>
        /// Occurs when a new metadata <see cref="AppDomain"/> is created.
        /// </summary>
        public event EventHandler<MetadataAppDomainCreatedEventArgs> MetadataAppDomainCreated;

        /// <summary>
        /// Occurs when metadata has been added to the cache, caused by importing new metadata for example.
        /// </summary>
        public event EventHandler MetadataAdded;

        /// <summary>
        /// Gets the Toolset options relating to metadata.
        /// </summary>
        public IMetadataOptions MetadataOptions
        {
            get { return m_metadataOptions; }
        }

        /// <summary>
        /// Create a new instance of a type from an assembly that belongs to the VMD file that corresponds to <paramref name="key"/>
        /// and unwrap the <see cref="ObjectHandle"/> that is returned.
        /// </summary>
        /// <typeparam name="T">The type to create an instance of.</typeparam>
        /// <param name="key">The metafile and assembly version that specifies which AppDomain the instance should be created in.</param>
        /// <returns>The created instance.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException">The type does not exist within the assembly.</exception>
        /// <exception cref="KeyNotFoundException"><paramref name="key"/> is not found in the cache.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public T CreateInstanceAndUnwrap<T>(MetadataKey key)
        {
            // Passing null arguments selects the parameterless constructor. Unwrap returns a proxy
            // for a MarshalByRefObject, or a deserialized copy for a serializable type, when the
            // object lives in another domain.
            return (T)CreateInstance<T>(key, null).Unwrap();
        }

        /// <summary>
        /// Create a new instance of a type from an assembly that belongs to the VMD file that corresponds to <paramref name="key"/>.
        /// </summary>
        /// <typeparam name="T">The type to create an instance of.</typeparam>
        /// <param name="key">The metafile and assembly version that specifies which AppDomain the instance should be created in.</param>
        /// <param name="arguments">The arguments with which to call the specified type's constructor.</param>
        /// <returns>The created instance.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException">The type does not exist within the assembly.</exception>
        /// <exception cref="KeyNotFoundException"><paramref name="key"/> is not found in the cache.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public ObjectHandle CreateInstance<T>(MetadataKey key, object[] arguments)
        {
            // The type identity comes from the caller's T, so the target domain loads that
            // assembly by its display name rather than by path.
            var type = typeof(T);
            var assemblyName = type.Assembly.FullName;
            var typeName = type.FullName;

            return CreateInstance(key, assemblyName, typeName, arguments);
        }

        /// <summary>
        /// Gets an enumeration of metadata that is in the cache.
        /// </summary>
        /// <remarks>The result is not a complete list to available metadata; it just reflects what is cached.</remarks>
        /// <returns>An enumeration of cache metadata keys.</returns>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public IEnumerable<MetadataKey> GetCachedMetadataKeys()
        {
            // The lock covers only reading the property: the result is the dictionary's live key
            // view, so it reflects later additions and must not be enumerated while another thread
            // adds keys.
            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());

            IEnumerable<MetadataKey> keys = null;

            lock (m_lock)
            {
                keys = m_cachedPackageFolders.Keys;
            }

            return keys;
        }

        /// <summary>
        /// Gets an enumeration of auto coding metadata that is in the cache.
        /// </summary>
        /// <param name="metadataName">Name of the metadata whose auto coding versions are required</param>
        /// <remarks>The result is not a complete list to available metadata; it just reflects what is cached.</remarks>
        /// <returns>An enumeration of cache metadata keys.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataName"/> is <see langword="null"/>, empty, or only white
        /// space.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public IEnumerable<AutoCodingKey> GetCachedAutoCodingKeysForMetadataName(string metadataName)
        {
            if (string.IsNullOrEmpty(metadataName))
                throw new ArgumentNullException(nameof(metadataName));

            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());

            IEnumerable<AutoCodingKey> keys = null;

            lock (m_lock)
            {
                // Where is deferred, so the filter runs when the caller enumerates, outside the
                // lock, and compares metadata names with exact ordinal equality.
                keys = m_cachedAutoCodingFolders.Keys.Where(a => a.MetadataName == metadataName);
            }

            return keys;
        }

        /// <summary>
        /// Updates the cached metadata using the specified package.
        /// </summary>
        /// <param name="package">An instance of MetadataPackage</param>
        /// <exception cref="ArgumentNullException"><paramref name="package"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        /// <exception cref="ConfigurationErrorsException">An error in the Toolset configuration (csproj.config) was found.</exception>
        /// <exception cref="BadImageFormatException">The metadata has an invalid digital signature, or invalid embedded resources.</exception>
        /// <exception cref="UnauthorizedAccessException">Toolset does not have permission to access files or folders on disk (e.g. reading band file or creating directories).</exception>
        public void Update(MetadataPackage package)
        {
            // The disposed check comes before argument validation, so a disposed cache always
            // reports ObjectDisposedException.
            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());
            if (package == null)
                throw new ArgumentNullException("package");

            var baseMetadataKey = package.MetadataKey;
            AutoCodingKey autoCodingKey = null;

            var minimumToolsetVersion = package.MinimumToolsetVersion;
            var isLittleEndian = package.IsLittleEndian;
            // IsAutoCoding is read from the package's full key; the base part of that key is what
            // indexes m_cachedPackageFolders.
            var isAutoCoding = (baseMetadataKey.IsAutoCoding);

            var deviceName = package.DeviceName;
            // The device name is registered before anything else, even when the package later
            // turns out to be cached already.
            m_deviceNameCache.Add(package.MetadataKey.MetadataName, deviceName, Enumerable.Empty<string>());

            var rootMetadataFolderName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}",
                                                      baseMetadataKey.MetadataName, baseMetadataKey.MetadataVersion.ToString());
            var rootMetadataDirectory = Directory.CreateDirectory(Path.Combine(m_cacheRootFolder, rootMetadataFolderName)).FullName;

            // UpdateFromStream and GetLatestMetadataKey call Update while already holding m_lock;
            // Monitor locks are re-entrant, so this does not deadlock.
            lock (m_lock)
            {
                // Base metadata folders and info entries are always stored under the key with the
                // auto-coding part removed.
                var baseMetadataOnlyKey = baseMetadataKey.BaseMetadataKey;
                var packageContentsDirectory = Path.Combine(rootMetadataDirectory, MetadataContext.PackageContentsSubdirectoryName);

                //Handle metadata that contains auto-coding
                string autoCodingDirectory = null;
                // Example: project P with model version 3.1 for metadata Dev gives the folder
                // "Dev_P_3", because ToString(1) keeps only the major component.
                if (isAutoCoding)
                {
                    autoCodingKey = baseMetadataKey.AutoCodingKey;
                    var autoCodingFolderName = string.Format(CultureInfo.CurrentCulture, "{0}_{1}_{2}",
                                                              baseMetadataKey.MetadataName, autoCodingKey.ProjectName, autoCodingKey.ModelVersion.ToString(1));
                    autoCodingDirectory = Directory.CreateDirectory(Path.Combine(m_cacheRootFolder, autoCodingFolderName)).FullName;
                }

                // Three cases follow: nothing cached for the base key, base cached but a new
                // auto-coding key, or both already cached.
                if (!m_cachedPackageFolders.ContainsKey(baseMetadataOnlyKey))
                {
                    //Metadata not cached at all.
                    if (!Directory.Exists(packageContentsDirectory))
                        Directory.CreateDirectory(packageContentsDirectory);

                    package.ExtractMetadataFilesToDirectory(packageContentsDirectory, autoCodingDirectory, false);

                    // Registered only after extraction, because DeterminePreReleaseTag inside
                    // AddBaseMetadata reads the extracted DLLs.
                    AddBaseMetadata(baseMetadataOnlyKey, minimumToolsetVersion, isLittleEndian, deviceName, rootMetadataDirectory);

                    // Base and auto-coding metadata arriving together are both registered in this
                    // single pass.
                    if (isAutoCoding && !m_cachedAutoCodingFolders.ContainsKey(autoCodingKey))
                    {
                        AddAutoCodingMetadata(autoCodingKey, autoCodingDirectory);
                    }

                    UpdateLastImportTime(DateTime.UtcNow);
                    // Posted asynchronously so that MetadataAdded handlers never run on this
                    // thread or while m_lock is held.
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnMetadataAdded(EventArgs.Empty)));
                }
                else if (isAutoCoding && !m_cachedAutoCodingFolders.ContainsKey(autoCodingKey))
                {
                    // Here the modelInfo file and the dictionary entry are created before the
                    // auto-coding files are extracted, the reverse of the first branch.
                    AddAutoCodingMetadata(autoCodingKey, autoCodingDirectory);

                    package.ExtractMetadataFilesToDirectory(packageContentsDirectory, autoCodingDirectory, true);
                    UpdateLastImportTime(DateTime.UtcNow);
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnMetadataAdded(EventArgs.Empty)));
                }
                else
                {
                    //Metadata already cached so see if we should update the compatibility information
                    var preReleaseTag = DeterminePreReleaseTag(baseMetadataOnlyKey);
                    // Nothing is extracted in this case; the existing info file is rewritten only
                    // when its format predates the pre-release tag.
                    CheckForCompatibilityInformation(rootMetadataDirectory, minimumToolsetVersion, isLittleEndian, deviceName, preReleaseTag);
                }
            }
        }

        private void AddBaseMetadata(MetadataKey baseMetadataOnlyKey, Version packageMinimumToolsetVersion, bool isLittleEndian,
                                     string deviceName, string rootMetadataDirectory)
        {
            // Runs under m_lock. The folder entry must exist before DeterminePreReleaseTag runs,
            // and CreateInfoFile opens with CreateNew, so an info file already present in the
            // directory makes this throw IOException.
            Log.Add(Severity.Info, s_logSource, "Adding metadata: {0}", baseMetadataOnlyKey);

            m_cachedPackageFolders.Add(baseMetadataOnlyKey, rootMetadataDirectory);

            var preReleaseTag = DeterminePreReleaseTag(baseMetadataOnlyKey);
            CreateInfoFile(false, baseMetadataOnlyKey, packageMinimumToolsetVersion, isLittleEndian, deviceName, preReleaseTag,
                           rootMetadataDirectory);
        }

        private void AddAutoCodingMetadata(AutoCodingKey autoCodingKey, string autoCodingDirectory)
        {
            // The modelInfo file is written before the dictionary entry, so if CreateNew throws
            // because the file already exists, no entry is added.
            Log.Add(Severity.Info, s_logSource, "Adding metadata: {0}", autoCodingKey);

            CreateAutoCodingInfoFile(autoCodingKey, autoCodingDirectory);
            m_cachedAutoCodingFolders.Add(autoCodingKey, autoCodingDirectory);
        }

        /// <summary>
        /// Creates the 'info' file that contains important pieces of information about the metadata cache that corresponds to this
        /// metadata directory.
        /// </summary>
        /// <param name="isUpdate"><see langword="true"/> if the info file already exists and is being updated, <see langword="false"/> if it is being created.</param>
        /// <param name="metadataKey">The metadata key.</param>
        /// <param name="packageMinimumToolsetVersion">The minimum Toolset version required for compatibility or <see langword="null"/> if no version requirements exist.</param>
        /// <param name="isLittleEndian"><see langword="true"/> if the device produces little endian data, <see langword="false"/> if it produces big endian.</param>
        /// <param name="deviceName">The name of the device family</param>
        /// <param name="preReleaseTag">Identifier of a software pre-release tag (e.g. "ALPHA.123")</param>
        /// <param name="metadataDirectory">The directory in which to create the file.</param>
        private void CreateInfoFile(bool isUpdate, MetadataKey metadataKey, Version packageMinimumToolsetVersion,
                                    bool isLittleEndian, string deviceName, string preReleaseTag, string metadataDirectory)
        {
            // The file is a sequence of separate BinaryFormatter objects in this exact order, and
            // CreateMetadataInfoFromInfoFileStream reads them back in the same order; updates
            // truncate an existing file, while creation refuses to overwrite one.
            using (var stream = File.Open(Path.Combine(metadataDirectory, s_infoFileName),
                                          isUpdate ? FileMode.Create : FileMode.CreateNew))
            {
                m_metadataKeyFormatter.Serialize(stream, metadataKey);
                m_metadataKeyFormatter.Serialize(stream, 3 /* 3 for this version info v1=1, v2=2, v3=3 */);
                m_metadataKeyFormatter.Serialize(stream, packageMinimumToolsetVersion);
                m_metadataKeyFormatter.Serialize(stream, isLittleEndian);
                m_metadataKeyFormatter.Serialize(stream, deviceName);
                m_metadataKeyFormatter.Serialize(stream, preReleaseTag /* since this is version 3 we now need to save the pre release tag too */);
            }

            // The indexer overwrites, so a rewritten file also replaces the in-memory info for the
            // key.
            var info = new MetadataInfo(packageMinimumToolsetVersion, isLittleEndian, deviceName, preReleaseTag);
            m_cachedMetadataInfo[metadataKey] = info;
        }

        private void CreateAutoCodingInfoFile(AutoCodingKey autoCodingKey, string autoCodingDirectory)
        {
            // Holds only the key and a format version; the constructor and the watcher read just
            // the key.
            using (var stream = File.Open(Path.Combine(autoCodingDirectory, s_modelInfoFileName), FileMode.CreateNew))
            {
                m_metadataKeyFormatter.Serialize(stream, autoCodingKey);
                m_metadataKeyFormatter.Serialize(stream, s_currentAutoCodingInfoFileVersion /* 1 for this version info, v1=1 */);
            }
        }

        private void CheckForCompatibilityInformation(string metadataDirectory, Version packageMinimumToolsetVersion,
                                                      bool isLittleEndian, string deviceName, string preReleaseTag)
        {
            // The key is taken from the existing file, not from the package, and is reused when
            // the file is rewritten.
            MetadataKey baseMetadataKey;

            bool updateInfo = false;
            //Read the existing file to get the Toolset revision specified in the cache info file
            using (Stream stream = File.Open(Path.Combine(metadataDirectory, "info")
                                            , FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                baseMetadataKey = (MetadataKey)m_metadataKeyFormatter.Deserialize(stream);
                // A stream already at its end after the key is a first-format file that stored
                // nothing more.
                if (stream.Position == stream.Length)
                {
                    updateInfo = true; //Old versions of the Toolset did not store this information so we'll update it without knowing the toolset requirements
                }
                else
                {
                    //Check the pre-release value
                    int fileVersion = (int)m_metadataKeyFormatter.Deserialize(stream);
                    // Files at version 3 are left untouched even when the new package states
                    // different compatibility data.
                    if (fileVersion < 3 /* version 2 did not have a pre-release value stored, so we must set it */)
                        updateInfo = true;
                }
            }

            // The rewrite happens after the using block has closed the read handle, because
            // CreateInfoFile reopens the same file with FileMode.Create.
            if (updateInfo)
            {
                CreateInfoFile(true /* update */, baseMetadataKey, packageMinimumToolsetVersion, isLittleEndian,
                               deviceName, preReleaseTag, metadataDirectory);
            }
        }

        /// <summary>
        /// Imports metadata from a stream into the cache.
        /// </summary>
        /// <param name="metadataStream">The stream that contains metadata.</param>
        /// <param name="channelDatabase">A database of measurement channel properties.</param>
        public void UpdateFromStream(Stream metadataStream, IChannelDatabase channelDatabase)
        {
            Contract.Ensures(m_isDisposed || channelDatabase.IsSnapshot);

            MetadataKey metadataKeyIgnoredHere;
            // Delegates to the overload and discards the extracted key.
            UpdateFromStream(metadataStream, channelDatabase, out metadataKeyIgnoredHere);
        }

        /// <summary>
        /// Imports metadata from a stream into the cache.
        /// </summary>
        /// <param name="metadataStream">The stream that contains metadata.</param>
        /// <param name="channelDatabase">A database of measurement channel properties.</param>
        /// <param name="metadataKey">The key identifying the metadata that was extracted from <paramref name="metadataStream"/>,
        /// or <see langword="null"/> reference if the stream doesn't contain valid metadata.</param>
        public void UpdateFromStream(Stream metadataStream, IChannelDatabase channelDatabase, out MetadataKey metadataKey)
        {
            Contract.Ensures(m_isDisposed || channelDatabase.IsSnapshot);

            // Remains null whenever no compatible package is found in the stream.
            metadataKey = null;

            using (var setupStore = DataSetStoreOperations.GetMetadataStore(metadataStream))
            {
                // Takes the first data set whose name ends with the package file extension,
                // compared case-insensitively; other data sets are ignored.
                var dataSetName = setupStore.DataSets.FirstOrDefault(
                    x => x.EndsWith(MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrEmpty(dataSetName))
                {
                    var packageStream = setupStore.DataSets[dataSetName];
                    // A missing or zero-length data set is only logged; nothing is imported.
                    if (packageStream == null || packageStream.Length == 0)
                    {
                        Log.Add(Severity.Warning, s_logSource, "Setup found in PC-Private is empty");
                    }
                    else
                    {
                        // The package is copied to a temporary file because
                        // MetadataPackage.OpenRead takes a file path.
                        var tempFilePath = Path.GetTempFileName();

                        try
                        {
                            using (var fileStream = File.Create(tempFilePath))
                            {
                                packageStream.Position = 0;
                                packageStream.CopyTo(fileStream);
                            }

                            // Rewound again so the store's stream is left at its start after the
                            // copy.
                            packageStream.Position = 0;
                            using (var package = MetadataPackage.OpenRead(tempFilePath))
                            {
                                // An incompatible package is only logged and the key stays null.
                                if (package.IsCompatible)
                                {
                                    metadataKey = package.MetadataKey;
                                    // The channel database snapshot is merged after the cache
                                    // update and outside the lock.
                                    lock (m_lock) { this.Update(package); }

                                    package.MergeChannelDatabaseSnapshot(channelDatabase);
                                }
                                else
                                {
                                    Log.Add(Severity.Warning, s_logSource, "Metadata not compatible with this version of Toolset");
                                }
                            }
                        }
                        finally
                        {
                            // Runs even when Update throws, so the temporary copy is always
                            // removed.
                            tempFilePath.TryDelete();
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Warning, s_logSource, "Failed to find setup in PC-Private");
                }
            }
        }

        /// <summary>
        /// Get a <see cref="Stream"/> pointing to a file in the extracted package contents of a cached package.
        /// </summary>
        /// <param name="metadataKey">The key that identifies the cached package.</param>
        /// <param name="relativeUri">The uri of the package part (a subset of the Open Packaging Specification).</param>
        /// <returns>
        /// A <see cref="Stream"/> pointing to the cached file if it exists, or <see langword="null"/> if the cached package doesn't
        /// contain metadata for the specified key or the constraints/flags aren't met.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataKey"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="relativeUri"/> is <see langword="null"/>.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        /// <exception cref="ConfigurationErrorsException">An error in the Toolset configuration (csproj.config) was found that
        /// prevents the file from being retrieved.</exception>
        public Stream GetStreamForCachedPackagePart(MetadataKey metadataKey, Uri relativeUri)
        {
            // A null or disposed check failing throws; a key judged incompatible returns null
            // instead.
            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());
            if (metadataKey == null)
                throw new ArgumentNullException("metadataKey");
            if (relativeUri == null)
                throw new ArgumentNullException("relativeUri");
            Contract.EndContractBlock();

            Stream stream = null;

            lock (m_lock)
            {
                Version minimumVersion;
                // With automatic update, compatibility is judged on the newest matching cached
                // key, but the folder below is looked up with the caller's own key, so that exact
                // key must be cached or the indexer throws KeyNotFoundException.
                if (this.IsCompatible(metadataKey, out minimumVersion))
                {
                    var directoryUri = new Uri(Path.GetFullPath(m_cachedPackageFolders[metadataKey]) + Path.DirectorySeparatorChar);
                    var contentsUri = new Uri(directoryUri, new Uri(MetadataContext.PackageContentsSubdirectoryName + "/", UriKind.Relative));
                    var file = new Uri(contentsUri, relativeUri);
                    // The caller owns the returned stream; File.Open throws when the resolved file
                    // does not exist.
                    stream = File.Open(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            return stream;
        }

        /// <summary>
        /// Get a <see cref="Stream"/> pointing to a file in the extracted package contents of a cached package.
        /// </summary>
        /// <param name="metadataKey">The key that identifies the cached package.</param>
        /// <param name="relativeFilePath">The relative path to the file.</param>
        /// <returns>
        /// A <see cref="Stream"/> pointing to the cached file if it exists, or <see langword="null"/> if the cached package doesn't
        /// contain metadata for the specified key or the constraints/flags aren't met.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataKey"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="relativeFilePath"/> is <see langword="null"/>, empty, or only white
        /// space.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public Stream GetStreamForCachedPackagePart(MetadataKey metadataKey, string relativeFilePath)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());
            if (metadataKey == null)
                throw new ArgumentNullException("metadataKey");
            if (string.IsNullOrEmpty(relativeFilePath))
                throw new ArgumentNullException("relativeFilePath");
            Contract.EndContractBlock();

            Stream stream = null;

            lock (m_lock)
            {
                Version minimumVersion;
                // Same compatibility rule as the URI overload; the path is combined through
                // GetMetadataFilesDirectory instead of URI resolution.
                if (IsCompatible(metadataKey, out minimumVersion))
                {
                    string filePath = Path.Combine(GetMetadataFilesDirectory(metadataKey), relativeFilePath);
                    // Throws FileNotFoundException for a missing file;
                    // TryGetStreamForCachePackagePart is the variant that reports false instead.
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            return stream;
        }

        /// <summary>
        /// Tries to get a <see cref="Stream"/> pointing to a file in the extracted package contents of a cached package.
        /// </summary>
        /// <param name="metadataKey">The key that identifies the cached package.</param>
        /// <param name="relativeFilePath">The relative path to the file.</param>
        /// <param name="fileStream">Output parameter - a file stream to the required file if found in the cache</param>
        /// <returns>
        /// <see langword="true"/> if the file was found in the cache and opened; otherwise <see langword="false"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataKey"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="relativeFilePath"/> is <see langword="null"/>, empty, or only white
        /// space.</exception>
        public bool TryGetStreamForCachePackagePart(MetadataKey metadataKey, string relativeFilePath, out Stream fileStream)
        {
            // Unlike the other overloads, a missing folder entry or a missing file yields false
            // rather than an exception; the caller disposes the stream when true is returned.
            bool success = false;

            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());
            if (metadataKey == null)
                throw new ArgumentNullException("metadataKey");
            if (string.IsNullOrEmpty(relativeFilePath))
                throw new ArgumentNullException("relativeFilePath");
            Contract.EndContractBlock();

            fileStream = null;

            lock (m_lock)
            {
                Version minimumVersion;
                // The extra ContainsKey check matters because IsCompatible can return true for a
                // key that is not in the folder dictionary.
                if (IsCompatible(metadataKey, out minimumVersion) && m_cachedPackageFolders.ContainsKey(metadataKey))
                {
                    string filePath = Path.Combine(GetMetadataFilesDirectory(metadataKey), relativeFilePath);
                    if (File.Exists(filePath))
                    {
                        fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Get the directory containing the cached metadata (not part of the public Toolset API).
        /// </summary>
        /// <param name="metadataKey">The key that identifies the cached package.</param>
        /// <returns>The directory where the cached package files are stored.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="metadataKey"/> is <see langword="null"/>.</exception>
        public string GetMetadataFilesDirectory(MetadataKey metadataKey)
        {
            // No disposed check; an uncached key makes the indexer throw KeyNotFoundException.
            if (metadataKey == null)
                throw new ArgumentNullException("metadataKey");

            string directory = string.Empty;
            lock (m_lock)
            {
                directory = Path.Combine(m_cachedPackageFolders[metadataKey], MetadataContext.PackageContentsSubdirectoryName);
            }
            return directory;
        }

        /// <summary>
        /// Get the directory containing the cached auto coding metadata (not part of the public Toolset API).
        /// </summary>
        /// <param name="autoCodingKey">The key that identifies the cached package.</param>
        /// <returns>The directory where the cached auto coding files are stored.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="autoCodingKey"/> is <see langword="null"/>.</exception>
        public string GetAutoCodingFilesDirectory(AutoCodingKey autoCodingKey)
        {
            if (autoCodingKey == null)
                throw new ArgumentNullException("autoCodingKey");

            string autoCodingDirectory = string.Empty;
            lock (m_lock)
            {
                // Throws KeyNotFoundException for an uncached auto-coding key, and performs no
                // disposed check.
                autoCodingDirectory = m_cachedAutoCodingFolders[autoCodingKey];
            }
            return autoCodingDirectory;
        }

        /// <summary>
        /// Gets the is little endian.
        /// </summary>
        /// <param name="metadataKey">The metadata key.</param>
        public bool? GetIsLittleEndian(MetadataKey metadataKey)
        {
            // Looks up the exact key without taking m_lock; returns null for an uncached key or
            // for an info file older than format version 2.
            bool? result = null;

            MetadataInfo info;
            if (m_cachedMetadataInfo.TryGetValue(metadataKey, out info))
                result = info.IsLittleEndian;

            return result;
        }

        /// <summary>
        /// Gets the product pre-release tag.
        /// </summary>
        /// <param name="metadataKey">The metadata key associated with this pre-release tag.</param>
        /// <returns>The pre-release tag if one exists, or null if it doesn't.</returns>
        public string GetPreReleaseTag(MetadataKey metadataKey)
        {
            // Null for an uncached key or a file older than format version 3; an empty string
            // means the tag was determined and none was found.
            string tag = null;

            MetadataInfo info;
            if (m_cachedMetadataInfo.TryGetValue(metadataKey, out info))
                tag = info.PreReleaseTag;

            return tag;
        }

        /// <summary>
        /// Gets a value indicating whether the content of the <see cref="MetadataCache"/> includes metadata that
        /// matches the given key, or a newer version of it available in the cache.
        /// </summary>
        /// <param name="key">The key of the metadata to search for.</param>
        /// <returns>
        /// <see langword="true"/> if a match for <paramref name="key"/> (but not necessarily a complete match) is found
        /// in the cache; otherwise <see langword="false"/>.
        /// </returns>
        public bool ContainsAtLeastMetadata(MetadataKey key)
        {
            bool metadataFound = false;

            lock (m_lock)
            {
                if (m_cachedPackageFolders.Keys.Any(metadataKey => MetadataKeyMajorMinorVersionEqualityComparer.Instance.Equals(metadataKey.BaseMetadataKey, key.BaseMetadataKey) &&
                                                    metadataKey.MetadataVersion >= key.MetadataVersion))
                {
                    if (key.IsAutoCoding)
                    {
                        // The auto-coding key must match exactly, independent of which base
                        // version matched above.
                        metadataFound = m_cachedAutoCodingFolders.Keys.Any(autoCodingKey => AutoCodingKeyEqualityComparer.Instance.Equals(autoCodingKey, key.AutoCodingKey));
                    }
                    else
                    {
                        metadataFound = true;
                    }
                }
            }

            return metadataFound;
        }

        /// <summary>
        /// Gets a value indicating whether the content of the <see cref="MetadataCache"/> includes the specific metadata given
        /// by the key.
        /// </summary>
        /// <param name="key">The key of the metadata to search for.</param>
        /// <returns>
        /// <see langword="true"/> if the metadata <paramref name="key"/> is specified is found in the cache; otherwise <see langword="false"/>.
        /// </returns>
        public bool ContainsSpecificMetadata(MetadataKey key)
        {
            bool metadataFound = false;

            lock (m_lock)
            {
                // Requires the base key to be equal under the full key comparer, not merely the
                // same major and minor version.
                if (m_cachedPackageFolders.Keys.Any(metadataKey => MetadataKeyEqualityComparer.Instance.Equals(metadataKey.BaseMetadataKey, key.BaseMetadataKey)))
                {
                    if (key.IsAutoCoding)
                    {
                        metadataFound = m_cachedAutoCodingFolders.Keys.Any(autoCodingKey => AutoCodingKeyEqualityComparer.Instance.Equals(autoCodingKey, key.AutoCodingKey));
                    }
                    else
                    {
                        metadataFound = true;
                    }
                }
            }

            return metadataFound;
        }

        /// <summary>
        /// Executes code in an AppDomain specific to <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The metafile and assembly version that specifies which AppDomain instance the callback should execute within.</param>
        /// <param name="callbackDelegate">A delegate that specified the code to execute.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="callbackDelegate"/> is <see langword="null"/>.</exception>
        /// <exception cref="KeyNotFoundException"><paramref name="key"/> is not found in the cache.</exception>
        /// <exception cref="ObjectDisposedException">The instance has been disposed.</exception>
        public void DoCallback(MetadataKey key, CrossAppDomainDelegate callbackDelegate)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (callbackDelegate == null)
                throw new ArgumentNullException("callbackDelegate");

            lock (m_lock)
            {
                // The callback runs in the key's domain while m_lock is held, and may first create
                // that domain; in shared-domain mode it runs in the current domain.
                GetAppDomainForKey(key).DoCallBack(callbackDelegate);
            }
        }

        /// <summary>
        /// Gets the minimum Toolset version required by the cached metadata.
        /// </summary>
        /// <param name="key">The key of the metadata.</param>
        /// <returns>The minimum Toolset version, or an empty version if the metadata is not cached.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public Version GetMinimumToolsetVersion(MetadataKey key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // An uncached key yields an empty Version (0.0); a first-format info file stores no
            // minimum, so the result can also be null.
            Version minimumVersion = new Version();

            lock (m_lock)
            {
                MetadataInfo info;
                // Looked up by the base key, so any auto-coding part of the key has no effect.
                if (m_cachedMetadataInfo.TryGetValue(key.BaseMetadataKey, out info))
                    minimumVersion = info.MinimumToolsetVersion;
            }

            return minimumVersion;
        }

        /// <summary>
        /// Gets a value indicating whether the cached metadata can be used by this version of the Toolset.
        /// </summary>
        /// <param name="key">The key of the metadata.</param>
        /// <param name="minimumVersion">The minimum Toolset version required by the metadata.</param>
        /// <returns><see langword="true"/> if the metadata is compatible; otherwise <see langword="false"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public bool IsCompatible(MetadataKey key, out Version minimumVersion)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            bool isCompatible = false;
            minimumVersion = new Version();

            // With automatic update the newest matching cached key is used, and for auto-coding
            // keys that lookup may import a package through Update; a null result means nothing
            // matches and the key counts as incompatible.
            MetadataKey metadataKey = m_metadataOptions.AutomaticallyUpdateMetadata ? this.GetLatestMetadataKey(key) : key;
            if (metadataKey != null)
            {
                // Without automatic update an uncached key gives 0.0 here and therefore counts as
                // compatible.
                minimumVersion = GetMinimumToolsetVersion(metadataKey) ?? new Version();
                isCompatible = minimumVersion <= m_currentToolsetVersion;
            }

            return isCompatible;
        }

        /// <summary>
        /// Raised synchronously on the calling thread, from inside GetAppDomainForKey while m_lock
        /// is held.
        /// </summary>
        protected virtual void OnMetadataAppDomainCreated(MetadataAppDomainCreatedEventArgs args)
        {
            if (MetadataAppDomainCreated != null)
                MetadataAppDomainCreated(this, args);
        }

        /// <summary>
        /// The disposed check covers notifications posted through BeginInvoke that run after
        /// Dispose.
        /// </summary>
        protected virtual void OnMetadataAdded(EventArgs args)
        {
            if (!m_isDisposed)
                if (MetadataAdded != null)
                    MetadataAdded(this, args);
        }

        private void m_fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Matches any created file in the subtree whose name before its last extension is
            // "info" or "modelInfo".
            var fileName = Path.GetFileNameWithoutExtension(e.FullPath);
            if (fileName == s_infoFileName || fileName == s_modelInfoFileName)
            {
                MetadataKey metadataKey = null;
                AutoCodingKey autoCodingKey = null;
                MetadataInfo metadataInfo = null;

                //Attempt to retry reading file if it failed initially [ERMAD 1203]
                for (int i = 0; i < s_fileCreatedRetryCount; i++)
                {
                    // The file may still be open or only partly written by its writer, so listed
                    // exceptions are swallowed and the read is attempted up to
                    // s_fileCreatedRetryCount times, one second apart, on the watcher's thread.
                    try
                    {
                        using (var stream = File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (fileName == s_infoFileName)
                            {
                                metadataInfo = CreateMetadataInfoFromInfoFileStream(stream, out metadataKey);
                            }
                            else if (fileName == s_modelInfoFileName)
                            {
                                autoCodingKey = (AutoCodingKey)m_metadataKeyFormatter.Deserialize(stream);
                            }
                        }
                        // The retry loop ends at the first successful read.
                        break; //Read succeeded, so break out of the loop
                    }
                    catch (ArgumentException) { }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (NotSupportedException) { }
                    catch (SerializationException) { }

                    //If read fails (exception), then sleep for a while before retrying
                    Thread.Sleep(1000);
                }


                // The key variables are set only once a key has been deserialized; if every
                // attempt fails before that, nothing is added.
                if (metadataKey != null)
                {
                    lock (m_lock)
                    {
                        // Entries this instance added itself during Update are already present, so
                        // only directories written by others add a folder and raise MetadataAdded.
                        if (!m_cachedPackageFolders.ContainsKey(metadataKey))
                        {
                            m_cachedPackageFolders.Add(metadataKey, Path.GetDirectoryName(e.FullPath));
                            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnMetadataAdded(EventArgs.Empty)));
                        }

                        if (!m_cachedMetadataInfo.ContainsKey(metadataKey))
                        {
                            m_cachedMetadataInfo.Add(metadataKey, metadataInfo);
                        }
                    }

                    // The device name is added on the dispatcher thread, like the event above.
                    if (!string.IsNullOrEmpty(metadataInfo.DeviceName))
                    {
                        m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => m_deviceNameCache.Add(metadataKey.MetadataName, metadataInfo.DeviceName, Enumerable.Empty<string>())));
                    }
                }

                if (autoCodingKey != null)
                {
                    lock (m_lock)
                    {
                        if (!m_cachedAutoCodingFolders.ContainsKey(autoCodingKey))
                        {
                            // The folder recorded is the directory that contains the created
                            // "modelInfo" file.
                            m_cachedAutoCodingFolders.Add(autoCodingKey, Path.GetDirectoryName(e.FullPath));
                            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnMetadataAdded(EventArgs.Empty)));
                        }
                    }
                }
            }
        }

        private ObjectHandle CreateInstance(MetadataKey key, string assemblyName, string typeName, object[] arguments)
        {
            // All validation happens before m_lock is taken.
            if (m_isDisposed)
                throw new ObjectDisposedException(ToString());
            if (key == null)
                throw new ArgumentNullException("key");
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException("assemblyName");
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentNullException("typeName");
            Contract.EndContractBlock();

            ObjectHandle handle = null;

            lock (m_lock)
            {
                Log.Add(Severity.Debug, s_logSource, string.Format("Getting AppDomain for: {0}:{1}", typeName, key));
                // May create and initialise a new domain for the key, raising
                // MetadataAppDomainCreated while the lock is held.
                AppDomain appDomain = this.GetAppDomainForKey(key);
                Log.Add(Severity.Debug, s_logSource, string.Format("AppDomain retrieved, creating instance: {0}:{1}", typeName, key));

                /* There's a bug when using AppDomain.CreateInstanceFrom(...) since it calls LoadFrom(...) to load
                 * the assembly that has the type you're constructing. Since it's likely that other VMD AppDomains
                 * will contain a type loaded LoadFrom(...), you can't construct a type since there will be a duplicate
                 * assembly in the AppDomain (assemblies loaded with LoadFrom(...) aren't inspected for identical names - CLR bug) */

                handle = appDomain.CreateInstance(assemblyName, typeName, false, BindingFlags.Default, null,
                                                  arguments, null, null);
                // The returned handle wraps an object in the key's domain; unwrapping it is left
                // to the caller.
                Log.Add(Severity.Debug, s_logSource, string.Format("Created AppDomain instance: {0}:{1}", typeName, key));
            }

            return handle;
        }

        private AppDomain GetAppDomainForKey(MetadataKey key)
        {
            AppDomain domain;
            // All callers hold m_lock. Domains are cached under the resolved key, so with
            // automatic update, requests for older versions share the newest version's domain.
            MetadataKey metadataKey = m_metadataOptions.AutomaticallyUpdateMetadata ? this.GetLatestMetadataKey(key) : key;

            if (m_useSeparateAppdomains)
            {
                if (m_metadataSpecificAppDomains.Keys.Contains(metadataKey))
                {
                    Log.Add(Severity.Debug, s_logSource, string.Format("Getting AppDomain from cache: {0}", key));
                    domain = m_metadataSpecificAppDomains[metadataKey];
                }
                else
                {
                    if (metadataKey == null)
                        throw new KeyNotFoundException("There is no cached metadata suitable for: " + key); /* sanity check */

                    Log.Add(Severity.Debug, s_logSource, string.Format("Creating new AppDomain {0}", key));

                    var appDomainSetup = new AppDomainSetup()
                    {
                        DisallowBindingRedirects = false,   //No Toolset metadata should have redirects, but when testing in VS we need this behaviour.
                        LoaderOptimization = LoaderOptimization.MultiDomain, //This will make the Toolset common assemblies more efficient.
                        ShadowCopyFiles = "false",
                    };
                    // The domain's friendly name is the resolved key's string form.
                    domain = AppDomain.CreateDomain(metadataKey.ToString(), null, appDomainSetup);

                    Type appDomainInitalizerType = typeof(AppDomainCoreServices);
                    // Core services are created first so that logging inside the domain is running
                    // before MetadataContext is constructed; the root store name is passed as the
                    // relative log path.
                    AppDomainCoreServices initializer = (AppDomainCoreServices)domain.CreateInstanceAndUnwrap(appDomainInitalizerType.Assembly.FullName,
                                                              appDomainInitalizerType.FullName, false, BindingFlags.Default, null, new object[] { metadataKey, ApplicationDetails.RootStoreName }, null, null);
                    ((ILease)initializer.GetLifetimeService()).Register(m_sponsor);
                    m_appDomainCoreServices.Add(initializer);


                    // MetadataContext is built inside the domain through its non-public instance
                    // constructor; the returned handle is discarded.
                    Type metadataContextInitializerType = typeof(MetadataContext);
                    var parameters = this.CreateMetadataContextParameters(metadataKey);
                    domain.CreateInstance(metadataContextInitializerType.Assembly.FullName,
                                          metadataContextInitializerType.FullName, false, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance,
                                          null, new object[] { parameters }, null, null);

                    // The domain is recorded only after both initialisation steps have succeeded.
                    m_metadataSpecificAppDomains.Add(metadataKey, domain);
                    OnMetadataAppDomainCreated(new MetadataAppDomainCreatedEventArgs(metadataKey));
                }
            }
            else
            {
                // Shared-domain mode allows one MetadataContext per process domain: the first key
                // creates it, the same key reuses it, and a different key throws
                // InvalidOperationException.
                domain = AppDomain.CurrentDomain;

                if (MetadataContext.Current == null)
                {
                    var parameters = this.CreateMetadataContextParameters(metadataKey);
                    new MetadataContext(parameters);
                }
                /* Note - this check is necessary despite the check for 'MetadataContextAlreadyExistsException - the issue is that
                 * this code can be executed twice in logic for showing startup stuff, so no MetadataContextAlreadyExistsException is
                 * thrown since the MetadataContext was thrown (and set to null) before the second thread checks it. */
                else if (!MetadataKeyEqualityComparer.Instance.Equals(metadataKey, MetadataContext.Current.Key))
                {
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "An instance of '{0}' already exists in this AppDomain for a different metadata, or different revision of the same metadata.",
                        typeof(MetadataKey)));
                }
            }

            return domain;
        }

        private MetadataContextParameters CreateMetadataContextParameters(MetadataKey key)
        {
            // Folder lookups throw KeyNotFoundException when the base key or the auto-coding key
            // is not cached.
            var baseMetadataKey = key.BaseMetadataKey;
            string autoCodingFolder = null;
            if (key.IsAutoCoding) autoCodingFolder = m_cachedAutoCodingFolders[key.AutoCodingKey];

            return new MetadataContextParameters()
            {
                Key = key,
                PackageFolderRoot = m_cachedPackageFolders[baseMetadataKey],
                AutoCodingFolder = autoCodingFolder,
                ChannelDatabase = m_channelDatabase,
                DiagnosticOptions = m_diagnosticOptions,
                EntryAssembly = m_entryAssembly, //Needed when invoking Assembly.Load(<display name>) on entry assembly.
                ShowProtectedContent = m_showProtectedContent
            };
        }

        /// <summary>
        /// Checks the cache to see if a version newer than that specified in the key is available for the specified assembly
        /// </summary>
        /// <param name="key">The assembly that specifies the minimum version of the metadata cache to search for.</param>
        /// <returns>
        /// <see langword="non-null"/> if there is a metadata key that can be used for accessing the metadata.
        /// </returns>
        public MetadataKey GetLatestMetadataKey(MetadataKey key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // For auto-coding keys that have no match, this is what is returned, the caller's key
            // unchanged, never null.
            MetadataKey metadataKey = key;

            //Allow loading newer auto coding versions (i.e. the major version must be greater or equal)
            if (key.IsAutoCoding)
            {
                MetadataKey metadataKeyForAutoCodingUpdate = null;
                lock (m_lock)
                {
                    // Picks the cached base key with the highest MetadataVersion among those
                    // matching under the major/minor comparer.
                    metadataKeyForAutoCodingUpdate = m_cachedPackageFolders.Keys
                        .Where(cachedKey => MetadataKeyMajorMinorVersionEqualityComparer.Instance.Equals(cachedKey.BaseMetadataKey, key.BaseMetadataKey))
                        .OrderBy(cachedKey => cachedKey.MetadataVersion).LastOrDefault();

                    if (metadataKeyForAutoCodingUpdate != null)
                    {
                        // Combines the cached assembly major with the requested model major and
                        // keeps the cached minor, build and revision, so the new key pairs the
                        // newest base with the requested auto-coding model.
                        Version assemblyVersion = new Version(MetadataKey.CombineMetadataAndModelVersion(metadataKeyForAutoCodingUpdate.AssemblyVersion.Major,
                                      key.AutoCodingKey.ModelVersion.Major),
                                      metadataKeyForAutoCodingUpdate.AssemblyVersion.Minor, metadataKeyForAutoCodingUpdate.AssemblyVersion.Build,
                                      metadataKeyForAutoCodingUpdate.AssemblyVersion.Revision);

                        metadataKey = new MetadataKey(key.MetafileName, assemblyVersion);

                        // When the derived auto-coding key differs from the requested one, a
                        // package is rebuilt from the cached base and auto-coding folders into a
                        // temporary file and fed to Update, which re-enters m_lock.
                        if (!AutoCodingKeyEqualityComparer.Instance.Equals(metadataKey.AutoCodingKey, key.AutoCodingKey))
                        {
                            var tempFilePath = Path.GetTempFileName();
                            try
                            {
                                if (m_cachedAutoCodingFolders.ContainsKey(metadataKey.AutoCodingKey))
                                {
                                    MetadataPackage.Create(tempFilePath, m_cachedPackageFolders[metadataKey],
                                        metadataKey, m_deviceNameCache.GetDeviceName(metadataKey.MetadataName), this.GetIsLittleEndian(metadataKey).Value,
                                        m_cachedAutoCodingFolders[metadataKey.AutoCodingKey]);

                                    using (var package = MetadataPackage.OpenRead(tempFilePath))
                                    {
                                        Update(package);
                                    }
                                }
                            }
                            finally
                            {
                                // The temporary package is removed even when Create or Update
                                // throws.
                                tempFilePath.TryDelete();
                            }
                        }
                    }
                }
            }
            else
            {
                lock (m_lock)
                {
                    // Non-auto-coding keys pick the highest AssemblyVersion among matches, and
                    // return null when nothing matches.
                    metadataKey = m_cachedPackageFolders.Keys
                        .Where(cachedKey => MetadataKeyMajorMinorVersionEqualityComparer.Instance.Equals(cachedKey.BaseMetadataKey, key.BaseMetadataKey))
                        .OrderBy(cachedKey => cachedKey.AssemblyVersion).LastOrDefault();
                }
            }

            return metadataKey;
        }

        /// <summary>
        /// Set a check to see if the user wants to see protected content.
        /// </summary>
        /// <param name="showProtectedContent">A delegate that accepts a stream if bytes that must be asynchrounous, and returns <see langword="true"/> if the content is to be shown, or <see langword="false"/> otherwise.</param>
        /// <exception cref="ArgumentNullException"><paramref name="showProtectedContent" /> is <see langword="null" />.</exception>
        /// <exception cref="InvalidOperationException">A protected content checked has already been assigned.</exception>
        public void SetProtectedContentViewingCheck(Func<MemoryStream, bool> showProtectedContent)
        {
            // The check can be assigned only once; a second call throws InvalidOperationException.
            if (showProtectedContent == null)
                throw new ArgumentNullException("showProtectedContent");
            Contract.EndContractBlock();

            if (m_showProtectedContent != null)
                throw new InvalidOperationException();

            m_showProtectedContent = showProtectedContent;
        }

        /// <summary>
        /// Get a list of IP addresses known to the metadata control centre, ordered from most to least preferred.
        /// </summary>
        /// <param name="metafileName">The metafile name of the device.</param>
        /// <returns>
        /// A <see cref="IPAddress"/> that identifies the preferred device address, or a default address if the
        /// <paramref name="metafileName"/>s not found in the MetadataCache.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="metafileName"/> is <see langword="null" />.</exception>
        public IPAddress GetDefaultIPAddress(string metafileName)
        {
            if (string.IsNullOrEmpty(metafileName))
                throw new ArgumentNullException("metafileName");
            Contract.EndContractBlock();

            // A fixed fallback, returned when the metafile is not cached or no assembly carries
            // the attribute.
            IPAddress defaultIPAddress = IPAddress.Parse("172.16.0.0");

            // Uses the newest assembly version with exactly this metafile name; the key view is
            // enumerated here outside m_lock.
            var metadataForMetafileName = GetCachedMetadataKeys().Where(key => key.MetafileName == metafileName)
                                                                 .OrderByDescending(key => key.AssemblyVersion);
            var latestMetadataKey = metadataForMetafileName.FirstOrDefault(); //Get latest version of this metafile
            if (latestMetadataKey == null)
                return defaultIPAddress;

            // The ".dll" comparison is case-sensitive, and only the top level of the contents
            // directory is searched.
            IEnumerable<string> metadataAssemblyFiles = Directory.EnumerateFiles(GetMetadataFilesDirectory(latestMetadataKey)).Where (file => Path.GetExtension(file) == ".dll");
            foreach (var metadataFileName in metadataAssemblyFiles)
            {
                // Unlike DeterminePreReleaseTag, this loads each package assembly into the current
                // domain through LoadFrom.
                var metadataAssembly = Assembly.LoadFrom(metadataFileName);
                // Matches by the attribute type's full name, and every match overwrites the
                // result, so the last attribute enumerated wins.
                foreach (var attr in CustomAttributeData.GetCustomAttributes(metadataAssembly).Where(
                                                             item => item.Constructor.DeclaringType.FullName == typeof(DefaultDeviceAddressAttribute).FullName))
                {
                    defaultIPAddress = DefaultDeviceAddressAttribute.Parse((string)attr.ConstructorArguments[0].Value);
                }
            }

            return defaultIPAddress;
        }

        /// <summary>
        /// Reads the format written by CreateInfoFile, tolerating older files.
        /// </summary>
        private MetadataInfo CreateMetadataInfoFromInfoFileStream(Stream infoStream, out MetadataKey keyForThisDirectory)
        {
            Version minimumToolsetVersion = null;
            bool? isLittleEndian = null;
            string deviceName = null;
            string preReleaseTag = null;

            keyForThisDirectory = (MetadataKey)m_metadataKeyFormatter.Deserialize(infoStream);
            // A file that ends after the key counts as version 0, so 0 and 1 yield only the key,
            // version 2 adds minimum version, endianness and device name, and version 3 adds the
            // tag; a version-2 file therefore yields a null tag.
            int fileVersion = infoStream.Position < infoStream.Length ? (int)m_metadataKeyFormatter.Deserialize(infoStream) : 0;
            if (fileVersion > 1)
            {
                minimumToolsetVersion = (Version)m_metadataKeyFormatter.Deserialize(infoStream);
                isLittleEndian = (bool)m_metadataKeyFormatter.Deserialize(infoStream);
                deviceName = (string)m_metadataKeyFormatter.Deserialize(infoStream);
                if (fileVersion > 2)
                {
                    /* Version 2.1 of metadata introduced unique entries for the same device but with a different pre-release tag.
                     * This is to show which tool was used to make it, and the serial number/date code to uniquely identify it. */
                    preReleaseTag = (string)m_metadataKeyFormatter.Deserialize(infoStream);
                }
            }

            return new MetadataInfo(minimumToolsetVersion, isLittleEndian, deviceName, preReleaseTag);
        }

        /// <summary>
        /// Update the cache given some device metadata that might not be imported.
        /// </summary>
        /// <param name="metafileName">Path to the metadata to cache.</param>
        /// <returns>The key of the metadata in <paramref name="metafileName"/>, or <see langword="null"/> if the file does not exist.</returns>
        public MetadataKey EnsureMetadataIsCached(string metafileName)
        {
            // Whitespace-only paths are rejected too, whereas a path that does not exist just
            // returns null.
            if (string.IsNullOrWhiteSpace(metafileName))
                throw new ArgumentNullException(nameof(metafileName));

            MetadataKey metadataKey = null;
            if (File.Exists(metafileName))
            {
                using (var metadataPackage = MetadataPackage.OpenRead(metafileName))
                {
                    /* if Auto Update Compatible Metadata is switched on, then there may be metadata in the cache with a newer version
                    * of the core assembly, but still with IDEVsCompatibleMetadata so the user likely want to import metadata to test
                    * new features because all the hardware communication will be based on the existing metadata, but the core dll will
                    * have some features that are missing. */

                    metadataKey = metadataPackage.MetadataKey;
                    // With automatic update, an equal or newer cached version of the same major
                    // and minor suffices; otherwise only the exact revision prevents import.
                    if (m_metadataOptions.AutomaticallyUpdateMetadata)
                    {
                        if (!ContainsAtLeastMetadata(metadataKey))
                            this.Update(metadataPackage);
                    }
                    else
                    {
                        //Import the metadata if we don't have this exact revision.
                        if (!ContainsSpecificMetadata(metadataKey))
                            this.Update(metadataPackage);
                    }
                }
            }

            return metadataKey;
        }

        private void UpdateLastImportTime(DateTime importTime)
        {
            // Keeps the maximum: a time earlier than the current value is ignored, so importing an
            // older package never moves the value back.
            if (LastImportTime < importTime)
                LastImportTime = importTime;
        }

        /* It is possible that a cache can be corrupted by an application crash or exception during the copy process of cached files.
                     * The issue is that is may not be re-initialized since it has files in it already - so the start-up logic has to check
                     * for corrupt metadata. The only way to do this, given the limited amount of information is to delete the entire metadata
                     * if any file has atttributes that match the marker, or if the folder contains the marker. */
        private static bool CleanCachedPackageIfCorrupt(string directory)
        {
            // The marker is looked for both at the directory root and inside the package contents
            // subdirectory.
            bool undoneCorruption = false;

            //Marker could be a file name, or a file with a specific attribute, but file is best as we can still read info.
            var filesInsideToSearch = Path.Combine(Path.Combine(directory, MetadataContext.PackageContentsSubdirectoryName),
                MetadataContext.CorruptPackageMarker);
            var rootLevelFileToSearch = Path.Combine(directory, MetadataContext.CorruptPackageMarker);
            if (File.Exists(filesInsideToSearch) || File.Exists(rootLevelFileToSearch))
            {
                try
                {
                    // Read-only attributes are cleared on every file first, because a recursive
                    // Directory.Delete fails on read-only files.
                    foreach (string file in Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories))
                    {
                        var attributes = File.GetAttributes(file);
                        File.SetAttributes(file, attributes &(~FileAttributes.ReadOnly));
                    }

                    // The result is true only when the retry helper reports that deletion
                    // succeeded.
                    undoneCorruption = IOOperation.PerformWithRetries(() =>
                    {
                        Directory.Delete(directory, true);
                        return true;
                    });
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }

                // Access and I/O failures are swallowed so that startup continues; the false
                // result makes the constructor read the directory anyway.
                if (!undoneCorruption)
                {
                    Log.Add(Severity.Warning, s_logSource, "Failed to clean corrupt metadata package '{0}'", directory);
                }
            }

            return undoneCorruption;
        }

        private static Version DetermineCurrentToolsetVersion()
        {
            // First throws when the attribute is missing, and Version throws for an informational
            // version that is not purely numeric, such as one with a suffix; either error surfaces
            // from the cache constructor.
            var attr = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute),
                                                                           false).OfType<AssemblyInformationalVersionAttribute>().First();
            return new Version(attr.InformationalVersion);
        }

        /// <summary>
        /// Set to null by Dispose.
        /// </summary>
        private FileSystemWatcher m_fileWatcher;
        private bool m_isDisposed;

        private readonly bool m_useSeparateAppdomains;

        /// <summary>
        /// Guards the folder, info and domain dictionaries; GetIsLittleEndian and GetPreReleaseTag
        /// read m_cachedMetadataInfo without taking it.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Captured in the constructing domain and passed to every MetadataContext.
        /// </summary>
        private readonly Assembly m_entryAssembly = Assembly.GetEntryAssembly();
        /// <summary>
        /// Base key to the root directory of its extracted package; the subdirectory named by
        /// PackageContentsSubdirectoryName holds the files.
        /// </summary>
        private readonly IDictionary<MetadataKey, string> m_cachedPackageFolders = new Dictionary<MetadataKey, string>(MetadataKeyEqualityComparer.Instance);
        /// <summary>
        /// Auto-coding key to the directory holding its modelInfo file and auto-coding files.
        /// </summary>
        private readonly IDictionary<AutoCodingKey, string> m_cachedAutoCodingFolders = new Dictionary<AutoCodingKey, string>(AutoCodingKeyEqualityComparer.Instance);
        /// <summary>
        /// Compatibility data per base key, filled from info files or written when they are
        /// created.
        /// </summary>
        private readonly IDictionary<MetadataKey, MetadataInfo> m_cachedMetadataInfo = new Dictionary<MetadataKey, MetadataInfo>(MetadataKeyEqualityComparer.Instance);
        /// <summary>
        /// Resolved key to its dedicated domain; used only when separate domains are enabled.
        /// </summary>
        private readonly IDictionary<MetadataKey, AppDomain> m_metadataSpecificAppDomains = new Dictionary<MetadataKey, AppDomain>(MetadataKeyEqualityComparer.Instance);
        /// <summary>
        /// Proxies disposed together with the cache.
        /// </summary>
        private readonly IList<AppDomainCoreServices> m_appDomainCoreServices = new List<AppDomainCoreServices>();
        /// <summary>
        /// One formatter serves every info and modelInfo read and write in this instance.
        /// </summary>
        private readonly IFormatter m_metadataKeyFormatter = new BinaryFormatter();
        /// <summary>
        /// Sponsor shared by all core-services leases.
        /// </summary>
        private readonly ClientSponsor m_sponsor = new ClientSponsor();
        /// <summary>
        /// Compared with each package's minimum version in IsCompatible.
        /// </summary>
        private readonly Version m_currentToolsetVersion = DetermineCurrentToolsetVersion();
        private readonly Dispatcher m_dispatcher;
        private readonly IChannelDatabase m_channelDatabase;
        private readonly string m_cacheRootFolder;

        private readonly IDeviceNameCache m_deviceNameCache;
        private readonly IDiagnosticOptions m_diagnosticOptions;

        private MetadataOptions m_metadataOptions;
        private Func<MemoryStream, bool> m_showProtectedContent;

        private const string s_infoFileName = "info";
        private const string s_modelInfoFileName = "modelInfo";
        private const int s_currentInfoFileVersion = 3;
        private const int s_currentAutoCodingInfoFileVersion = 1;
        /// <summary>
        /// Number of attempts the watcher makes to read a newly created info file.
        /// </summary>
        private const int s_fileCreatedRetryCount = 5;

        /// <summary>
        /// Set once the assembly-path query has been built.
        /// </summary>
        private bool m_haveCachedAssemblyPaths = false;
        private IEnumerable<string> m_cachedAssemblyPaths;

        private const string s_logSource = "MetadataCache";
        private const string s_storeName = "Metadata";
        private const string s_metadataOptions = "MetadataOptions.bin";
    }
}

/*
 * Builds the single per-AppDomain context that a metadata package runs in. The constructor checks
 * its parameters and hooks the AppDomain's assembly events. It then loads the assemblies from the
 * application folder, the package files folder, an optional auto-coding folder and the legacy
 * setups files, and indexes each assembly's attributes by attribute type. A name list shared
 * across these scans stops one assembly name from being loaded from two folders. Only after the
 * scan is Current set and the startup methods named by RunMethodOnStartupAttribute run. Later, the
 * resolve handlers search the same folders for dependencies, and other code reads attributes,
 * package part streams and settings through Current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Properties;
using DordaVio.Toolset.PropertyDatabases;
namespace DordaVio.Toolset.Metadata
{
	/// <summary>
	/// Only one instance can exist per AppDomain, and it is reachable through Current once its
	/// constructor has finished caching attributes.
	/// </summary>
	public class MetadataContext
	{
		/// <summary>
		/// Key, PackageFolderRoot, ChannelDatabase, DiagnosticOptions and EntryAssembly are
		/// required. AutoCodingFolder may be empty and ShowProtectedContent may be null.
		/// </summary>
		internal MetadataContext(MetadataContextParameters parameters)
		{
			if (parameters.Key == null)
			{
				throw new ArgumentNullException("parameters", "Key");
			}
			if (string.IsNullOrEmpty(parameters.PackageFolderRoot))
			{
				throw new ArgumentNullException("parameters", "PackageFolderRoot");
			}
			if (parameters.ChannelDatabase == null)
			{
				throw new ArgumentNullException("parameters", "ChannelDatabase");
			}
			if (parameters.DiagnosticOptions == null)
			{
				throw new ArgumentNullException("parameters", "DiagnosticOptions");
			}
			if (parameters.EntryAssembly == null)
			{
				throw new ArgumentNullException("parameters", "EntryAssembly");
			}
			// Current is set only near the end of this constructor, so a second construction in
			// the same AppDomain fails here only after an earlier one has completed.
			if (MetadataContext.Current != null)
			{
				throw new InvalidOperationException("You may only instantiate a single instance of this item in any particular AppDomain.");
			}
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Creating context");
			MetadataContext.EntryAssembly = parameters.EntryAssembly;
			// A concrete ChannelDatabase is wrapped in a ChannelDatabaseProxy; any other
			// implementation of the interface is kept as passed.
			ChannelDatabase channelDatabase = parameters.ChannelDatabase as ChannelDatabase;
			if (channelDatabase != null)
			{
				this.ChannelDatabase = new ChannelDatabaseProxy(channelDatabase);
			}
			else
			{
				this.ChannelDatabase = parameters.ChannelDatabase;
			}
			// When the object has a remoting lease, the shared ClientSponsor is registered on it
			// so the lease can be renewed while this context uses it. A null lease means there is
			// no lifetime to manage.
			ILease channelDatabaseLease = this.ChannelDatabase.GetLifetimeServiceAsILease();
			if (channelDatabaseLease != null)
			{
				channelDatabaseLease.Register(this.m_sponsor);
			}
			this.DiagnosticOptions = parameters.DiagnosticOptions;
			ILease diagnosticOptionsLease = this.DiagnosticOptions.GetLifetimeServiceAsILease();
			if (diagnosticOptionsLease != null)
			{
				diagnosticOptionsLease.Register(this.m_sponsor);
			}
			this.m_showProtectedContent = parameters.ShowProtectedContent;
			this.Key = parameters.Key;
			this.m_metadataRootDirectory = parameters.PackageFolderRoot;
			this.m_metadataFilesDirectory = Path.Combine(this.m_metadataRootDirectory, MetadataContext.PackageContentsSubdirectoryName);
			this.m_autoCodingDirectory = parameters.AutoCodingFolder;
			// The handlers are attached before any scan so that dependencies of the assemblies
			// loaded below can be found in the package and auto-coding folders.
			AppDomain.CurrentDomain.AssemblyLoad += this.CurrentDomain_AssemblyLoad;
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += this.CurrentDomain_ReflectionOnlyAssemblyResolve;
			AppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomain_AssemblyResolve;
			List<string> loadedAssemblyNames = new List<string>();
			// CodeBase is a file URI, and its LocalPath gives the entry assembly's folder. That
			// folder is scanned first and is also searched for the legacy setups files.
			string directoryName = Path.GetDirectoryName(new Uri(parameters.EntryAssembly.CodeBase, UriKind.Absolute).LocalPath);
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Caching common attributes");
			// The same name list runs through every scan in this order. So a name already taken
			// from the application folder makes a later package or auto-coding copy fail as a
			// duplicate.
			this.StoreAttributesFromAssembly(loadedAssemblyNames, directoryName, MetadataContext.s_ignoredToolsetAssemblies, false);
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Caching metadata attributes");
			this.StoreAttributesFromAssembly(loadedAssemblyNames, this.m_metadataFilesDirectory, MetadataContext.s_ignoredMetadataAssemblies, true);
			if (!string.IsNullOrEmpty(this.m_autoCodingDirectory))
			{
				this.StoreAttributesFromAssembly(loadedAssemblyNames, this.m_autoCodingDirectory, MetadataContext.s_ignoredMetadataAssemblies, true);
			}
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Caching core metadata attributes");
			this.StoreAttributesFromLegacySetupsAssemblies(loadedAssemblyNames, directoryName);
			// Current is set before the startup methods run so that those methods can reach this
			// context.
			MetadataContext.Current = this;
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Initializing metadata");
			this.ProcessRunMethodOnStartupAttributes();
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Initialized");
		}

		/// <summary>
		/// Loads each .dll and .exe directly inside the folder and records each assembly name. A
		/// name already loaded from an earlier folder is fatal: in the package files folder a
		/// marker file named by CorruptPackageMarker is written first, and in every folder an
		/// InvalidOperationException is then thrown.
		/// </summary>
		private void StoreAttributesFromAssembly(List<string> namesOfAssembliesThatHaveBeenLoaded, string directoryToSearch, IEnumerable<string> ignoredAssembies, bool isMetafileFolder)
		{
			string[] files = Directory.GetFiles(directoryToSearch, "*", SearchOption.TopDirectoryOnly);
			foreach (string filePath in files)
			{
				if (filePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
				{
					// The file name without extension is checked against the toolset ignore list
					// in every folder. The list passed in is then checked against the assembly
					// name read from the file.
					if (!MetadataContext.s_ignoredToolsetAssemblies.Contains(Path.GetFileNameWithoutExtension(filePath)))
					{
						// GetAssemblyName reads the name from the file's manifest without loading
						// the assembly into the AppDomain.
						string name = AssemblyName.GetAssemblyName(filePath).Name;
						if (!ignoredAssembies.Contains(name))
						{
							if (namesOfAssembliesThatHaveBeenLoaded.Contains(name))
							{
								if (isMetafileFolder)
								{
									File.WriteAllText(Path.Combine(directoryToSearch, MetadataContext.s_corruptPackageMarker), "CORRUPT PACKAGE");
									Log.Add(Severity.Critical, MetadataContext.s_source, "The assembly '{0}' is present in the application installation directory, and the metadata cache for the system '{1}', version {2}. Toolset will attempt to recover the corrupt metadata after it is closed and re-opened.", name, this.Key.MetafileName, this.Key.AssemblyVersion);
								}
								else
								{
									Log.Add(Severity.Critical, MetadataContext.s_source, "Unexpected assembly '{0}' present in the application installation directory.", name);
								}
								throw new InvalidOperationException(Resources.MetadataContext_InvalidFiles);
							}
							this.LoadAndStoreAttributesForAssembly(filePath, name, namesOfAssembliesThatHaveBeenLoaded);
						}
					}
				}
			}
		}

		/// <summary>
		/// When the earlier scans loaded no assembly named DordaVio.Toolset.Metadata.Core, both
		/// legacy setups files are loaded from the entry folder and their attributes are read. When
		/// that core assembly is present, the setups file, if it exists, is loaded without reading
		/// its attributes, but its name is still recorded.
		/// </summary>
		private void StoreAttributesFromLegacySetupsAssemblies(List<string> namesOfAssembliesThatHaveBeenLoaded, string entryAssemblyDirectory)
		{
			string setupsAssemblyPath = Path.Combine(entryAssemblyDirectory, MetadataContext.s_setupsAssembly);
			// The setups build as DordaVio.Toolset.Setups.dll, which the scan of the application folder
			// already loads: a legacy file that is not there is skipped (the view models file is
			// still read, for its root view model registrations).
			bool exists = File.Exists(setupsAssemblyPath);
			if (!namesOfAssembliesThatHaveBeenLoaded.Contains(MetadataContext.s_coreMetadataAssemblyName))
			{
				string setupsViewModelsAssemblyPath = Path.Combine(entryAssemblyDirectory, MetadataContext.s_setupsViewModelsAssembly);
				if (exists)
				{
					this.LoadAndStoreAttributesForAssembly(setupsAssemblyPath, AssemblyName.GetAssemblyName(setupsAssemblyPath).Name, namesOfAssembliesThatHaveBeenLoaded);
				}
				if (File.Exists(setupsViewModelsAssemblyPath))
				{
					this.LoadAndStoreAttributesForAssembly(setupsViewModelsAssemblyPath, AssemblyName.GetAssemblyName(setupsViewModelsAssemblyPath).Name, namesOfAssembliesThatHaveBeenLoaded);
				}
			}
			else if (exists)
			{
				Assembly.LoadFile(setupsAssemblyPath);
				namesOfAssembliesThatHaveBeenLoaded.Add(AssemblyName.GetAssemblyName(setupsAssemblyPath).Name);
			}
		}

		/// <summary>
		/// Appends one entry per assembly-level attribute to the list for that attribute's exact
		/// runtime type, so a lookup by a base attribute type does not return derived attributes.
		/// The name is recorded before the attributes are read. A FileNotFoundException while
		/// reading them is logged and ignored, and any entries already added are kept.
		/// </summary>
		private void LoadAndStoreAttributesForAssembly(string assemblyFilePath, string assemblyName, List<string> namesOfAssembliesThatHaveBeenLoaded)
		{
			Assembly assembly = Assembly.LoadFile(assemblyFilePath);
			try
			{
				namesOfAssembliesThatHaveBeenLoaded.Add(assemblyName);
				foreach (object attribute in assembly.GetCustomAttributes(false))
				{
					Type type = attribute.GetType();
					AssemblyCustomAttributeInfo item = new AssemblyCustomAttributeInfo(assembly, attribute);
					IList<AssemblyCustomAttributeInfo> attributeInfos;
					if (!this.m_assemblyAttributes.TryGetValue(type, out attributeInfos))
					{
						attributeInfos = new List<AssemblyCustomAttributeInfo>();
						this.m_assemblyAttributes.Add(type, attributeInfos);
					}
					attributeInfos.Add(item);
				}
			}
			catch (FileNotFoundException)
			{
				string message = string.Format(CultureInfo.InvariantCulture, "Error loading assembly '{0}' ignored", assemblyName);
				Log.Add(Severity.Warning, MetadataContext.s_source, message);
			}
		}

		public static MetadataContext Current { get; private set; }

		public static Assembly EntryAssembly { get; private set; }

		/// <summary>
		/// Returns the stored list itself when the type has been seen, otherwise a single shared
		/// empty read-only collection, so the result is never null.
		/// </summary>
		public IEnumerable<AssemblyCustomAttributeInfo> GetAssemblyAttributes(Type attributeType)
		{
			IEnumerable<AssemblyCustomAttributeInfo> result;
			if (this.m_assemblyAttributes.ContainsKey(attributeType))
			{
				result = this.m_assemblyAttributes[attributeType];
			}
			else
			{
				result = MetadataContext.s_emptyAttributeInfos;
			}
			return result;
		}

		public MetadataKey Key { get; private set; }

		/// <summary>
		/// Computed on first read and then kept. It starts at 2.0 and takes the highest Major.Minor
		/// across all MinimumToolsetVersionAttribute entries; for example, entries 2.1 and 3.0 give
		/// 3.0, and no entries give 2.0.
		/// </summary>
		public Version MinimumToolsetVersion
		{
			get
			{
				if (this.m_minimumToolsetVersion == null)
				{
					Version version = new Version(2, 0);
					IEnumerable<AssemblyCustomAttributeInfo> assemblyAttributes = this.GetAssemblyAttributes(typeof(MinimumToolsetVersionAttribute));
					if (assemblyAttributes != null)
					{
						foreach (AssemblyCustomAttributeInfo assemblyCustomAttributeInfo in assemblyAttributes)
						{
							MinimumToolsetVersionAttribute minimumToolsetVersionAttribute = (MinimumToolsetVersionAttribute)assemblyCustomAttributeInfo.Attribute;
							Version attributeVersion = new Version(minimumToolsetVersionAttribute.Major, minimumToolsetVersionAttribute.Minor);
							if (attributeVersion > version)
							{
								version = attributeVersion;
							}
						}
					}
					this.m_minimumToolsetVersion = version;
				}
				return this.m_minimumToolsetVersion;
			}
		}

		public IChannelDatabase ChannelDatabase { get; private set; }

		public IDiagnosticOptions DiagnosticOptions { get; private set; }

		/// <summary>
		/// Returns false for a null or empty stream, or when no callback was supplied; otherwise
		/// the callback decides.
		/// </summary>
		public bool ShowProtectedContent(MemoryStream protectionCode)
		{
			return protectionCode != null && protectionCode.Length > 0L && this.m_showProtectedContent != null && this.m_showProtectedContent(protectionCode);
		}

		/// <summary>
		/// The trailing separator keeps PackageFiles in the base; without it, the relative URI
		/// would replace that last segment. For example, C:\root\PackageFiles\ plus parts/a.xml
		/// gives C:\root\PackageFiles\parts\a.xml, and because that path is rooted, Path.Combine
		/// here and in the string overload returns it unchanged.
		/// </summary>
		public Stream GetStreamForCachedPackagePart(Uri relativeUri)
		{
			// Resolving against the package files folder turns the relative URI into a local path
			// inside that folder.
			Uri packagePartUri = new Uri(new Uri(this.m_metadataFilesDirectory + Path.DirectorySeparatorChar), relativeUri);
			string relativeFilePath = Path.Combine(this.m_metadataFilesDirectory, packagePartUri.LocalPath);
			return this.GetStreamForCachedPackagePart(relativeFilePath);
		}

		/// <summary>
		/// Opens the file read-only with read sharing. A relative path is taken as relative to the
		/// package files folder, and a missing file throws because FileMode.Open does not create
		/// one.
		/// </summary>
		public Stream GetStreamForCachedPackagePart(string relativeFilePath)
		{
			return File.Open(Path.Combine(this.m_metadataFilesDirectory, relativeFilePath), FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public string MetadataFilesDirectory
		{
			get
			{
				return this.m_metadataFilesDirectory;
			}
		}

		public string AutoCodingFilesDirectory
		{
			get
			{
				return this.m_autoCodingDirectory;
			}
		}

		internal static string CorruptPackageMarker
		{
			get
			{
				return MetadataContext.s_corruptPackageMarker;
			}
		}

		/// <summary>
		/// Logs every assembly loaded into the AppDomain at verbose level, including those loaded
		/// by the constructor's scans.
		/// </summary>
		private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			Log.Add(Severity.Verbose, MetadataContext.s_source, "Loaded assembly '{0}'", args.LoadedAssembly.FullName);
		}

		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			return this.ResolveAssembly(args, false);
		}

		private Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
		{
			return this.ResolveAssembly(args, true);
		}

		/// <summary>
		/// Results are cached by the requested full name and load kind in a static cache, shared across
		/// instances. Satellite assemblies with a specific culture are never resolved here, so
		/// resource lookup falls back to neutral resources.
		/// </summary>
		private Assembly ResolveAssembly(ResolveEventArgs args, bool reflectionOnly)
		{
			Assembly assembly;
			// The prefix keeps reflection-only loads and normal loads of the same display name
			// apart in the shared cache.
			string cacheKey = (reflectionOnly ? "reflection-only|" : string.Empty) + args.Name;
			if (!MetadataContext.s_assemblyCache.TryGetValue(cacheKey, out assembly))
			{
				// A culture-specific satellite skips this block and keeps a null assembly, which
				// is not cached and is returned as null.
				if (!MetadataContext.IsSatelliteAssembly(args.Name))
				{
					AssemblyName assemblyName = new AssemblyName(args.Name);
					string fileName = assemblyName.Name;
					if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
					{
						fileName = string.Format(CultureInfo.InvariantCulture, "{0}.dll", fileName);
					}
					try
					{
						// Reflection-only lookups try the full display name, then the short name,
						// then the package files folder, then the auto-coding folder. Load
						// failures in the first two steps are ignored so that the next step is
						// tried.
						if (reflectionOnly)
						{
							try
							{
								assembly = Assembly.ReflectionOnlyLoad(assemblyName.FullName);
							}
							catch (FileLoadException)
							{
							}
							catch (FileNotFoundException)
							{
							}
							if (assembly == null)
							{
								try
								{
									assembly = Assembly.ReflectionOnlyLoad(assemblyName.Name);
								}
								catch (FileLoadException)
								{
								}
								catch (FileNotFoundException)
								{
								}
							}
							try
							{
								if (assembly == null)
								{
									try
									{
										// A missing file here is swallowed only when an
										// auto-coding folder is set, so that folder is tried next.
										// Otherwise the exception goes to the fallback below.
										assembly = Assembly.ReflectionOnlyLoadFrom(Path.Combine(this.m_metadataFilesDirectory, fileName));
									}
									catch (FileNotFoundException) when (!string.IsNullOrEmpty(this.m_autoCodingDirectory))
									{
									}
								}
								if (assembly == null && !string.IsNullOrEmpty(this.m_autoCodingDirectory))
								{
									assembly = Assembly.ReflectionOnlyLoadFrom(Path.Combine(this.m_autoCodingDirectory, fileName));
								}
							}
							catch (FileNotFoundException)
							{
								// As a last resort, asks for the highest version of that short
								// name already loaded in the AppDomain, or else the running
								// runtime's major.minor, keeping the requested token and culture.
								// If this also fails, the outer handler logs the failure and
								// rethrows.
								Version version = MetadataContext.GetCorrectVersion(assemblyName.Name);
								assembly = MetadataContext.LoadAssemblyReflectionOnly(assemblyName.Name, version, assemblyName.GetPublicKeyToken(), assemblyName.CultureInfo);
							}
							return assembly;
						}
						else
						{
							// Normal loads look in this assembly's own folder first, then the
							// package files folder, then the auto-coding folder. A name found in
							// none of them is logged and null is returned, which is not cached.
							string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
							string filePath = Path.Combine(path, fileName);
							if (!File.Exists(filePath))
							{
								filePath = Path.Combine(this.m_metadataFilesDirectory, fileName);
								if (!File.Exists(filePath) && !string.IsNullOrEmpty(this.m_autoCodingDirectory))
								{
									filePath = Path.Combine(this.m_autoCodingDirectory, fileName);
								}
							}
							if (File.Exists(filePath))
							{
								assembly = Assembly.LoadFile(filePath);
							}
							else
							{
								Log.Add(Severity.Critical, MetadataContext.s_source, string.Format("Failed to find assembly '{0}' (for reflection: {1})", fileName, reflectionOnly));
							}
						}
					}
					catch (FileNotFoundException innerException)
					{
						string message = string.Format(CultureInfo.InvariantCulture, "Failed to load assembly '{0}' (for reflection: {1})", assemblyName.ToString(), reflectionOnly);
						Log.Add(Severity.Critical, MetadataContext.s_source, message);
						// Rethrows with the requested name, so callers see which assembly failed,
						// and keeps the original exception as the inner exception.
						throw new FileNotFoundException(message, assemblyName.ToString(), innerException);
					}
				}
				if (assembly != null)
				{
					MetadataContext.s_assemblyCache.Add(cacheKey, assembly);
				}
			}
			return assembly;
		}

		/// <summary>
		/// Prefers the newest version of that name loaded in the AppDomain, whether normal or
		/// reflection-only, and otherwise uses the runtime's version.
		/// </summary>
		private static Version GetCorrectVersion(string assemblyShortName)
		{
			return MetadataContext.GetLatestLoadedVersion(assemblyShortName) ?? MetadataContext.GetRunningRuntimeVersion();
		}

		private static Version GetLatestLoadedVersion(string assemblyShortName)
		{
			// Returns null when no assembly with this short name is loaded.
			return (from a in AppDomain.CurrentDomain.GetAssemblies().Union(AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies())
			where a.GetName().Name == assemblyShortName
			orderby a.GetName().Version descending
			select a.GetName().Version).FirstOrDefault<Version>();
		}

		private static Version GetRunningRuntimeVersion()
		{
			// For example, a runtime version of 4.0.30319.42000 gives 4.0.0.0.
			return new Version(Environment.Version.Major, Environment.Version.Minor, 0, 0);
		}

		private static Assembly LoadAssemblyReflectionOnly(string assemblyShortName, Version version, byte[] publicKeyToken, CultureInfo cultureInfo)
		{
			AssemblyName assemblyName = new AssemblyName
			{
				Name = assemblyShortName,
				Version = version
			};
			assemblyName.SetPublicKeyToken(publicKeyToken);
			assemblyName.CultureInfo = cultureInfo;
			return Assembly.ReflectionOnlyLoad(assemblyName.FullName);
		}

		private static bool IsSatelliteAssembly(string assemblyName)
		{
			bool result = false;
			string[] parts = assemblyName.Split(new char[]
			{
				','
			});
			if (parts.Length >= 3 && parts[0].EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
			{
				result = !parts[2].EndsWith("Culture=neutral", StringComparison.OrdinalIgnoreCase);
			}
			return result;
		}

		/// <summary>
		/// Invokes each public static parameterless method named by a RunMethodOnStartupAttribute.
		/// The order is the order in which the attributes were stored, which follows the order
		/// their assemblies were loaded.
		/// </summary>
		private void ProcessRunMethodOnStartupAttributes()
		{
			foreach (AssemblyCustomAttributeInfo assemblyCustomAttributeInfo in this.GetAssemblyAttributes(typeof(RunMethodOnStartupAttribute)))
			{
				RunMethodOnStartupAttribute runMethodOnStartupAttribute = (RunMethodOnStartupAttribute)assemblyCustomAttributeInfo.Attribute;
				Type targetType = runMethodOnStartupAttribute.TargetType;
				MethodInfo method = targetType.GetMethod(runMethodOnStartupAttribute.StaticMethodName);
				method.Invoke(null, null);
			}
		}

		/// <summary>
		/// The constructor combines this subfolder name with PackageFolderRoot to get the package
		/// files folder.
		/// </summary>
		public static readonly string PackageContentsSubdirectoryName = "PackageFiles";

		private static readonly IEnumerable<AssemblyCustomAttributeInfo> s_emptyAttributeInfos = new ReadOnlyCollection<AssemblyCustomAttributeInfo>(new List<AssemblyCustomAttributeInfo>());

		/// <summary>
		/// Attribute index filled during construction and keyed by each attribute's exact type.
		/// </summary>
		private readonly Dictionary<Type, IList<AssemblyCustomAttributeInfo>> m_assemblyAttributes = new Dictionary<Type, IList<AssemblyCustomAttributeInfo>>();

		/// <summary>
		/// Static, so resolved assemblies are shared by every context and outlive any one of them.
		/// </summary>
		private static readonly Dictionary<string, Assembly> s_assemblyCache = new Dictionary<string, Assembly>();

		/// <summary>
		/// Assembly names skipped when scanning the package files and auto-coding folders.
		/// </summary>
		private static readonly string[] s_ignoredMetadataAssemblies = new string[]
		{
			"DordaVio.Lin"
		};

		/// <summary>
		/// File names skipped in every scanned folder; this list is also the assembly-name ignore
		/// list for the application folder.
		/// </summary>
		private static readonly string[] s_ignoredToolsetAssemblies = new string[]
		{
			"DordaVio.Toolset.Components",
			"DordaVio.Toolset.Setups.Core",
			"DordaVio.Toolset.Setups.ViewModels",
			"DordaVio.Toolset.Resources"
		};

		private readonly string m_metadataRootDirectory;

		private readonly string m_autoCodingDirectory;

		private readonly string m_metadataFilesDirectory;

		private const string s_rootInformationFile = "root.xml";

		private Version m_minimumToolsetVersion;

		private readonly Func<MemoryStream, bool> m_showProtectedContent;

		private const string s_source = "MetadataContext";

		/// <summary>
		/// File name of the marker written into the package files folder when a package assembly
		/// duplicates one already loaded.
		/// </summary>
		private const string s_corruptPackageMarker = "Corrupt";

		private const string s_coreMetadataAssemblyName = "DordaVio.Toolset.Metadata.Core";

		private const string s_setupsAssembly = "DordaVio.Toolset.Setups.Core.dll";

		private const string s_setupsViewModelsAssembly = "DordaVio.Toolset.Setups.ViewModels.dll";

		/// <summary>
		/// A single sponsor shared by the channel database lease and the diagnostic options lease.
		/// </summary>
		private readonly ISponsor m_sponsor = new ClientSponsor();
	}
}

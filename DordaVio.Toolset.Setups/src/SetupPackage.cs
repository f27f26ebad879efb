using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Licensing;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.Setups.Nodes;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A setup file (".toolset"): an OPC package whose core properties are those of a <see cref="MetadataPackage"/>
	/// (metafile name, metadata version, minimum Toolset version, device name, byte order, setup identifier), holding
	/// under "/Setup/" the setup content written by <see cref="Setups.Setup"/>, its blobs, its extended properties
	/// (tags and version numbers), its changelog, the capabilities token of its variant and its locking information.
	/// </summary>
	public sealed partial class SetupPackage : IDisposable
	{
		private const string s_logSource = "SetupPackage";
		private const string s_binaryContentType = "application/octet-stream";
		private const string s_littleEndian = "LittleEndian";
		private const string s_bigEndian = "BigEndian";
		private static readonly Uri s_contentPartUri = new Uri("/Setup/Content.bin", UriKind.Relative);
		private static readonly Uri s_blobsPartUri = new Uri("/Setup/Blobs.bin", UriKind.Relative);
		private static readonly Uri s_propertiesPartUri = new Uri("/Setup/Properties.bin", UriKind.Relative);
		private static readonly Uri s_changelogPartUri = new Uri("/Setup/Changelog.bin", UriKind.Relative);
		private static readonly Uri s_variantPartUri = new Uri("/Setup/Variant.token", UriKind.Relative);

		private readonly Device m_device;
		private readonly Func<MemoryStream, ICollection<byte>, MemoryStream, MemoryStream> m_relock;
		private readonly Dictionary<string, byte[]> m_manufacturers;
		private SetupVersion m_version;

		/// <summary>
		/// Opens a setup file, or starts a new setup for it when the file does not exist or holds no setup yet, for the
		/// device described by the current metadata.
		/// </summary>
		/// <param name="fileName">The setup file.</param>
		/// <param name="manufacturers">The licences of this computer; their protection codes unlock setups.</param>
		/// <param name="isLocked">Tells from the setup's lock data, its protection code and its content whether the setup is locked.</param>
		/// <param name="relock">Gives the lock data of a saved setup from its old lock data, protection code and new content.</param>
		public SetupPackage(string fileName, IEnumerable<IManufacturerInformation> manufacturers,
			Func<MemoryStream, ICollection<byte>, MemoryStream, bool> isLocked,
			Func<MemoryStream, ICollection<byte>, MemoryStream, MemoryStream> relock)
			: this(fileName, GetDeviceFromConfiguration(), manufacturers, isLocked, relock)
		{
		}

		/// <summary>
		/// Opens a setup file, or starts a new setup for it when the file does not exist or holds no setup yet, for the
		/// given device.
		/// </summary>
		/// <param name="fileName">The setup file.</param>
		/// <param name="device">The description of the device the setup is for.</param>
		/// <param name="manufacturers">The licences of this computer; null for none.</param>
		/// <param name="isLocked">Tells whether the setup is locked; null when setups with a protection code are always locked.</param>
		/// <param name="relock">Gives the lock data of a saved setup; null to keep the lock data as it is.</param>
		public SetupPackage(string fileName, Device device, IEnumerable<IManufacturerInformation> manufacturers = null,
			Func<MemoryStream, ICollection<byte>, MemoryStream, bool> isLocked = null,
			Func<MemoryStream, ICollection<byte>, MemoryStream, MemoryStream> relock = null)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException(nameof(fileName));
			m_device = device ?? throw new ArgumentNullException(nameof(device));
			m_relock = relock;
			m_manufacturers = (manufacturers ?? Enumerable.Empty<IManufacturerInformation>())
				.Where(manufacturer => manufacturer != null && manufacturer.IsValid && manufacturer.ProtectionCode != null)
				.GroupBy(manufacturer => manufacturer.Name)
				.ToDictionary(group => group.Key, group => group.First().ProtectionCode.ToArray());

			FileName = Path.GetFullPath(fileName);
			DeviceName = device.Name;
			IsLittleEndian = false;
			MinimumToolsetVersion = CurrentToolsetVersion;

			if (File.Exists(FileName) && new FileInfo(FileName).Length > 0)
				Open(isLocked);
			else
				Setup = new Setup(device, null, FileName, device.Name, null, m_manufacturers, UserGroup.MostPrivilegedLevel, IsLittleEndian, false, Enumerable.Empty<string>());

			if (m_version == null)
				m_version = new SetupVersion(Setup, new ChangelogPackage(), SaveVersion);
		}

		/// <summary>Gets the setup.</summary>
		public Setup Setup { get; private set; }

		/// <summary>Gets the full path of the setup file.</summary>
		public string FileName { get; private set; }

		/// <summary>Gets the name of the device (type) the setup is for.</summary>
		public string DeviceName { get; private set; }

		/// <summary>Gets a value indicating whether the device is little endian.</summary>
		public bool IsLittleEndian { get; private set; }

		/// <summary>Gets the oldest Toolset that can open the file.</summary>
		public Version MinimumToolsetVersion { get; private set; }

		/// <summary>Gets the version numbers and changelog of the setup.</summary>
		public ISetupVersion Version => m_version;

		/// <summary>Gets the variant name of the setup; empty without a variant.</summary>
		public string VariantName => m_variant?.VariantName ?? string.Empty;

		/// <summary>Gets the variant version of the setup; null without a variant.</summary>
		public Version VariantVersion => m_variant?.VariantVersion;

		/// <summary>Gets a text naming the licences (manufacturers) on this computer.</summary>
		public string LicensingStatus => m_manufacturers.Count == 0 ? string.Empty : string.Join(", ", m_manufacturers.Keys.OrderBy(name => name));

		private IVariant m_variant;
		private byte[] m_variantToken;

		/// <summary>Compiles the setup into data set stores (see <see cref="SetupCompiler"/>).</summary>
		/// <param name="rootStore">The store of the static data sets; null when only updates are compiled.</param>
		/// <param name="dynamicRootStore">The store of the dynamic data sets.</param>
		/// <param name="sendingUpdates">Whether only the dynamic data sets are compiled (unsaved changes are then allowed).</param>
		/// <returns>true if every node compiled.</returns>
		public bool Compile(IDataSetStore rootStore, IDataSetStore dynamicRootStore, bool sendingUpdates)
		{
			return Setup.Compile(rootStore, dynamicRootStore, sendingUpdates);
		}

		/// <summary>Gives the setup a new identifier when it has changed since it was saved, so that what is sent is told apart.</summary>
		public void UpdateSetupIdentifierIfModified()
		{
			if (Setup.HasUnsavedChanges && Setup.UniqueIdentifier == Setup.LastSentIdentifier)
				Setup.CreateUniqueIdentifier();
		}

		/// <summary>Saves the setup to its file.</summary>
		public void SaveToCurrentPackage()
		{
			Save(FileName);
		}

		/// <summary>Saves the setup to another file, which becomes the setup's file.</summary>
		/// <param name="fileName">The new file.</param>
		/// <param name="saveVersionHistory">Whether the version history of the old file goes with it.</param>
		public void SaveAs(string fileName, bool saveVersionHistory)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException(nameof(fileName));
			fileName = Path.GetFullPath(fileName);
			if (saveVersionHistory && File.Exists(FileName) && !string.Equals(fileName, FileName, StringComparison.OrdinalIgnoreCase))
				SetupPackageVersionExtensions.SaveAs(FileName, fileName);
			if (File.Exists(FileName) && !string.Equals(fileName, FileName, StringComparison.OrdinalIgnoreCase))
				File.Copy(FileName, fileName, true);
			Save(fileName);
			FileName = fileName;
			Setup.Name = Path.GetFileNameWithoutExtension(fileName);
			Setup.FileName = fileName;
		}

		public void Dispose()
		{
			if (Setup != null && !Setup.IsDisposed && !Setup.IsDisposing)
				Setup.Dispose();
			m_version?.Dispose();
			(m_variant as IDisposable)?.Dispose();
		}

		#region Open and save

		private void Open(Func<MemoryStream, ICollection<byte>, MemoryStream, bool> isLocked)
		{
			using (var package = Package.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				var properties = package.PackageProperties;
				if (!string.IsNullOrEmpty(properties.Title))
					DeviceName = properties.Title;
				IsLittleEndian = string.Equals(properties.Category, s_littleEndian, StringComparison.OrdinalIgnoreCase);
				MinimumToolsetVersion = System.Version.TryParse(properties.Version, out var minimum) ? minimum : new Version(0, 0);
				if (MinimumToolsetVersion > CurrentToolsetVersion)
					throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);

				m_variantToken = ReadPart(package, s_variantPartUri);
				m_variant = OpenVariant(m_variantToken);
				var protectionCode = m_variant?.ReadVerifiedVariantProperties()?.EncryptedProtectionCode;

				var locked = false;
				if (!IsNullProtectionCode(protectionCode))
				{
					using (var lockInformation = ReadLockingInformation(package, LockType.Setup))
					{
						locked = isLocked == null || lockInformation?.LockData == null ||
							isLocked(lockInformation.LockData, protectionCode, lockInformation.Data);
					}
				}

				var extendedProperties = ReadExtendedProperties(package);
				var changelog = ReadChangelogPart(package);
				var blobBytes = ReadPart(package, s_blobsPartUri);
				var content = ReadPart(package, s_contentPartUri);
				var licenseCode = IsNullProtectionCode(protectionCode) ? null :
					m_manufacturers.Values.Where(code => code.SequenceEqual(protectionCode)).Select(code => new MemoryStream(code)).FirstOrDefault();
				var userLevel = locked ? UserGroup.LeastPrivilegedLevel : UserGroup.MostPrivilegedLevel;

				// A metadata package that holds no setup yet (the shell makes one for the empty side of a
				// comparison) starts a new setup.
				if (content == null)
				{
					Setup = new Setup(m_device, m_variant, FileName, DeviceName, licenseCode, m_manufacturers, userLevel, IsLittleEndian, locked, extendedProperties.Tags.ToList());
				}
				else
				{
					using (var blobs = blobBytes != null ? BlobStore.FromStream(new MemoryStream(blobBytes)) : null)
					using (var reader = new BinaryReader(new MemoryStream(content)))
					{
						Log.Add(Severity.Debug, s_logSource, "Opening setup '{0}'", FileName);
						Setup = new Setup(m_device, m_variant, blobs, reader, FileName, DeviceName, licenseCode, m_manufacturers, userLevel, IsLittleEndian, locked, extendedProperties.Tags.ToList());
					}
				}

				m_version = new SetupVersion(Setup, changelog, SaveVersion);
			}
		}

		private void Save(string fileName)
		{
			byte[] content;
			using (var stream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(stream))
				{
					Setup.Save(writer, false);
				}
				content = stream.ToArray();
			}

			byte[] blobs;
			using (var store = Setup.SaveBlobs())
			using (var stream = store.ToStream())
			{
				blobs = ReadAll(stream);
			}

			var newFile = !File.Exists(fileName) || new FileInfo(fileName).Length == 0;
			var context = MetadataContext.Current;
			if (newFile && context != null && Directory.Exists(context.MetadataFilesDirectory))
			{
				// A new file carries the metadata it was made with, as any metadata package does.
				MetadataPackage.Create(fileName, context.MetadataFilesDirectory, context.Key, DeviceName, IsLittleEndian, context.AutoCodingFilesDirectory);
			}

			using (var package = Package.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				var properties = package.PackageProperties;
				if (context != null)
				{
					properties.Subject = context.Key.MetafileName;
					properties.Revision = context.Key.AssemblyVersion.ToString();
				}
				properties.Version = CurrentToolsetVersion.ToString();
				properties.Title = DeviceName;
				properties.Category = IsLittleEndian ? s_littleEndian : s_bigEndian;
				properties.Identifier = Setup.UniqueIdentifier.ToString();

				WritePart(package, s_contentPartUri, content);
				WritePart(package, s_blobsPartUri, blobs);
				WriteExtendedProperties(package, Setup.Tags, m_version);
				WritePart(package, s_changelogPartUri, ToBytes(new ChangelogPackage(m_version.Changelog).Write));
				if (m_variantToken != null)
					WritePart(package, s_variantPartUri, m_variantToken);

				// Every saved setup carries its data for the lock checks (the shell reads a setup without it as empty,
				// and one with data but no lock data as corrupt, and checks both before a send): an unprotected setup
				// starts from empty lock data, a protected one keeps its lock data; the licence manager renews them
				// over the new content (for a protected setup only where the licence allows).
				WriteLockingInformation(package, LockType.Setup, Setup.HasProtectionCode ? null : new MemoryStream(), new MemoryStream(content));
				if (m_relock != null)
				{
					using (var lockInformation = ReadLockingInformation(package, LockType.Setup))
					{
						if (lockInformation?.LockData != null)
						{
							using (var data = new MemoryStream(content))
							using (var lockData = m_relock(lockInformation.LockData, Setup.ProtectionCode, data))
							{
								if (lockData != null)
									WriteLockingInformation(package, LockType.Setup, lockData, data);
							}
						}
					}
				}
			}

			m_version.MarkAsSaved();
			MinimumToolsetVersion = CurrentToolsetVersion;
		}

		private void SaveVersion(ISetupVersion version)
		{
			if (!File.Exists(FileName))
				return;
			using (var package = Package.Open(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				WriteExtendedProperties(package, Setup.Tags, version);
				WritePart(package, s_changelogPartUri, ToBytes(new ChangelogPackage(version.Changelog).Write));
			}
			m_version?.MarkAsSaved();
			// A raised version is kept in the setup's version history, where the versions window lists it.
			SetupPackageVersionExtensions.SaveVersion(FileName, version.ManufacturerVersion, version.Version);
		}

		#endregion

		#region Static access to setup files

		/// <summary>Gets a value indicating whether a protection code is missing: null, empty or all zeros.</summary>
		public static bool IsNullProtectionCode(ICollection<byte> protectionCode)
		{
			return protectionCode == null || protectionCode.Count == 0 || protectionCode.All(value => value == 0);
		}

		/// <summary>Gets the device description of the current metadata (named by its <see cref="DeviceDescriptionLocationAttribute"/>), as a new instance.</summary>
		public static Device GetDeviceFromConfiguration()
		{
			var context = MetadataContext.Current ?? throw new InvalidOperationException("No metadata is loaded.");
			var information = context.GetAssemblyAttributes(typeof(DeviceDescriptionLocationAttribute)).FirstOrDefault()
				?? throw new InvalidOperationException("The metadata describes no device.");
			var location = (DeviceDescriptionLocationAttribute)information.Attribute;
			using (var stream = information.Assembly.GetManifestResourceStream(location.ResourceName))
			{
				if (stream == null)
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The device description '{0}' is missing from '{1}'.", location.ResourceName, information.Assembly.FullName));
				var schemaContext = new System.Xaml.XamlSchemaContext();
				try
				{
					schemaContext.GetAllXamlNamespaces();
				}
				catch (ArgumentException)
				{
					// Mono's XAML reader keeps one XAML namespace for each CLR namespace and stops at its own
					// WindowsBase, which maps one to several: the namespaces read until then serve a description.
				}
				using (var reader = new System.Xaml.XamlXmlReader(stream, schemaContext))
					return (Device)System.Xaml.XamlServices.Load(reader);
			}
		}

		/// <summary>Gets the locking information of a kind stored in a setup file, or null.</summary>
		public static SetupLockingInformation GetLockingInformation(string fileName, LockType lockType)
		{
			using (var package = OpenRead(fileName))
				return ReadLockingInformation(package, lockType);
		}

		/// <summary>Stores locking information of a kind in a setup file (its data part is kept).</summary>
		public static void SetLockingInformation(string fileName, LockType lockType, MemoryStream lockData)
		{
			using (var package = OpenWrite(fileName))
			{
				using (var existing = ReadLockingInformation(package, lockType))
					WriteLockingInformation(package, lockType, lockData, existing?.Data);
			}
		}

		/// <summary>Gets the protection code of the variant of a setup file, or null without a variant.</summary>
		public static ICollection<byte> GetProtectionCode(string fileName)
		{
			using (var package = OpenRead(fileName))
			using (var variant = OpenVariant(ReadPart(package, s_variantPartUri)))
				return variant?.ReadVerifiedVariantProperties()?.EncryptedProtectionCode;
		}

		/// <summary>Gets the protection code of the variant of a setup file, or null when it has none.</summary>
		public static ICollection<byte> GetProtectionCodeWithNullCheck(string fileName)
		{
			var code = GetProtectionCode(fileName);
			return IsNullProtectionCode(code) ? null : code;
		}

		/// <summary>Gets the variant name and version of a setup file (empty and null without a variant).</summary>
		public static string GetVariantNameAndVersion(string fileName, out Version variantVersion)
		{
			using (var package = OpenRead(fileName))
			using (var variant = OpenVariant(ReadPart(package, s_variantPartUri)))
			{
				variantVersion = variant?.VariantVersion;
				return variant?.VariantName ?? string.Empty;
			}
		}

		/// <summary>Gives a setup file the variant of a capabilities token.</summary>
		public static void SetVariant(string fileName, CapabilitiesTokenPackage token)
		{
			if (token == null)
				throw new ArgumentNullException(nameof(token));
			byte[] bytes;
			using (var stream = new MemoryStream())
			{
				token.CopyTo(stream);
				bytes = stream.ToArray();
			}
			using (var package = OpenWrite(fileName))
				WritePart(package, s_variantPartUri, bytes);
		}

		/// <summary>Takes the variant off a setup file.</summary>
		public static void RemoveVariant(string fileName)
		{
			using (var package = OpenWrite(fileName))
			{
				var partUri = PackUriHelper.CreatePartUri(s_variantPartUri);
				if (package.PartExists(partUri))
					package.DeletePart(partUri);
			}
		}

		/// <summary>Gets the tags and version numbers of a setup file.</summary>
		public static IExtendedProperties GetExtendedProperties(string fileName)
		{
			using (var package = OpenRead(fileName))
				return ReadExtendedProperties(package);
		}

		/// <summary>Replaces the tags of a setup file.</summary>
		public static void SetTags(string fileName, IEnumerable<string> tags)
		{
			using (var package = OpenWrite(fileName))
			{
				var properties = ReadExtendedProperties(package);
				properties.ChangeTags((tags ?? Enumerable.Empty<string>()).ToList());
				WritePart(package, s_propertiesPartUri, ToBytes(properties.Write));
			}
		}

		/// <summary>Gets the changelog of a setup file.</summary>
		public static ISetupChangelog GetChangelog(string fileName)
		{
			using (var package = OpenRead(fileName))
				return new SetupChangelog(ReadChangelogPart(package));
		}

		/// <summary>Reads a changelog written by <see cref="WriteChangelog"/>.</summary>
		public static ISetupChangelog ReadChangelog(BinaryReader reader)
		{
			return new SetupChangelog(ChangelogPackage.Read(reader));
		}

		/// <summary>Writes a changelog.</summary>
		public static void WriteChangelog(IChangelog changelog, BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			new ChangelogPackage(changelog).Write(writer);
		}

		/// <summary>Gets the version of a setup file, whose changes are saved to the file as they are made.</summary>
		public static ISetupVersion GetSetupVersion(string fileName, Interfaces.IUnsavedChanges unsavedChanges, bool isLocked, bool protectionCodeMatchesLicense)
		{
			IChangelog changelog;
			using (var package = OpenRead(fileName))
				changelog = ReadChangelogPart(package);
			return new SetupVersion(unsavedChanges, changelog, version =>
			{
				SaveVersionToFile(fileName, version);
				SetupPackageVersionExtensions.SaveVersion(fileName, version.ManufacturerVersion, version.Version);
			}, isLocked, protectionCodeMatchesLicense);
		}

		/// <summary>Resets the versions of a setup file (the manufacturer version too, unless the setup is locked).</summary>
		public static void ResetVersion(string fileName)
		{
			bool locked;
			using (var package = OpenRead(fileName))
			using (var variant = OpenVariant(ReadPart(package, s_variantPartUri)))
				locked = !IsNullProtectionCode(variant?.ReadVerifiedVariantProperties()?.EncryptedProtectionCode);

			var version = (SetupVersion)GetSetupVersion(fileName, new NoUnsavedChanges(), locked, false);
			try
			{
				version.Reset();
				SaveVersionToFile(fileName, version);
			}
			finally
			{
				version.Dispose();
			}
		}

		private static void SaveVersionToFile(string fileName, ISetupVersion version)
		{
			using (var package = OpenWrite(fileName))
			{
				var properties = ReadExtendedProperties(package);
				WriteExtendedProperties(package, properties.Tags, version);
				WritePart(package, s_changelogPartUri, ToBytes(new ChangelogPackage(version.Changelog).Write));
			}
		}

		#endregion

		#region Helpers

		// The Toolset's version as the metadata packages tell it: a setup written here is compatible with the Toolset
		// that wrote it, and with the metadata package it was made from.
		private static Version CurrentToolsetVersion => MetadataPackage.CurrentToolsetVersion;

		private static Package OpenRead(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException(nameof(fileName));
			return Package.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		private static Package OpenWrite(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException(nameof(fileName));
			return Package.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
		}

		private static CapabilitiesTokenPackage OpenVariant(byte[] token)
		{
			return token == null ? null : CapabilitiesTokenPackage.Open(new MemoryStream(token));
		}

		private static Uri GetLockingPartUri(LockType lockType, string kind)
		{
			return new Uri(string.Format(CultureInfo.InvariantCulture, "/Setup/Locking/{0}/{1}.bin", lockType, kind), UriKind.Relative);
		}

		private static SetupLockingInformation ReadLockingInformation(Package package, LockType lockType)
		{
			var lockData = ReadPart(package, GetLockingPartUri(lockType, "Lock"));
			var data = ReadPart(package, GetLockingPartUri(lockType, "Data"));
			if (lockData == null && data == null)
				return null;
			return new SetupLockingInformation(data != null ? new MemoryStream(data) : null, lockData != null ? new MemoryStream(lockData) : null);
		}

		private static void WriteLockingInformation(Package package, LockType lockType, MemoryStream lockData, MemoryStream data)
		{
			if (lockData != null)
				WritePart(package, GetLockingPartUri(lockType, "Lock"), lockData.ToArray());
			if (data != null)
				WritePart(package, GetLockingPartUri(lockType, "Data"), data.ToArray());
		}

		private static ExtendedPropertiesPackage ReadExtendedProperties(Package package)
		{
			var bytes = ReadPart(package, s_propertiesPartUri);
			if (bytes == null)
				return new ExtendedPropertiesPackage();
			using (var reader = new BinaryReader(new MemoryStream(bytes)))
				return ExtendedPropertiesPackage.Read(reader);
		}

		private static void WriteExtendedProperties(Package package, IEnumerable<string> tags, ISetupVersion version)
		{
			var properties = new ExtendedPropertiesPackage();
			properties.ChangeTags((tags ?? Enumerable.Empty<string>()).ToList());
			if (version != null)
				properties.ChangeVersion(version.Changelog);
			WritePart(package, s_propertiesPartUri, ToBytes(properties.Write));
		}

		private static IChangelog ReadChangelogPart(Package package)
		{
			var bytes = ReadPart(package, s_changelogPartUri);
			if (bytes == null)
				return new ChangelogPackage();
			using (var reader = new BinaryReader(new MemoryStream(bytes)))
				return ChangelogPackage.Read(reader);
		}

		private static byte[] ReadPart(Package package, Uri uri)
		{
			var partUri = PackUriHelper.CreatePartUri(uri);
			if (!package.PartExists(partUri))
				return null;
			using (var stream = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
				return ReadAll(stream);
		}

		private static void WritePart(Package package, Uri uri, byte[] bytes)
		{
			var partUri = PackUriHelper.CreatePartUri(uri);
			var part = package.GetOrCreatePart(partUri, s_binaryContentType, CompressionOption.Normal);
			using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
			{
				stream.SetLength(0);
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}

		private static byte[] ToBytes(Action<BinaryWriter> write)
		{
			using (var stream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(stream))
					write(writer);
				return stream.ToArray();
			}
		}

		private sealed class NoUnsavedChanges : Interfaces.IUnsavedChanges
		{
			public bool HasUnsavedChanges => false;

			public event EventHandler HasUnsavedChangesChanged
			{
				add { }
				remove { }
			}
		}

		#endregion
	}
}

using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A variant file: the name and version of a variant of a device, with its data (what the device is configured
	/// with) and its properties (from which capabilities tokens are signed).
	/// </summary>
	public class VariantPackage
	{
		private static readonly Uri s_dataPartUri = new Uri("/data", UriKind.Relative);
		private static readonly Uri s_propertiesPartUri = new Uri("/properties", UriKind.Relative);

		private readonly string m_fileName;

		/// <summary>Opens a variant file.</summary>
		public VariantPackage(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException(nameof(fileName));
			m_fileName = fileName;
			using (var package = Package.Open(fileName, FileMode.Open, FileAccess.Read))
			{
				VariantName = package.PackageProperties.Title;
				if (package.PackageProperties.Version != null)
					VariantVersion = new Version(package.PackageProperties.Version);
				MetadataName = package.PackageProperties.Identifier;
				MetadataDisplayName = package.PackageProperties.Subject;
				Description = package.PackageProperties.Description;
			}
		}

		/// <summary>Gets the name shown for a setup or device without a variant.</summary>
		public static string NullVariantName => Properties.Resources.NullVariantName;

		/// <summary>Gets the name of a variant of a device as shown to users: the device, then the variant and its version.</summary>
		public static string GetFullVariantName(string deviceName, string variantName, Version variantVersion)
		{
			var variant = string.IsNullOrEmpty(variantName) || variantName == NullVariantName || variantVersion == null
				? NullVariantName
				: string.Format(CultureInfo.CurrentCulture, Properties.Resources.VariantNameAndVersion, variantName, variantVersion.ToString(2));
			return string.Format(CultureInfo.CurrentCulture, Properties.Resources.VariantNameAndVersion, deviceName, variant);
		}

		public string VariantName { get; }

		public Version VariantVersion { get; }

		public string MetadataName { get; }

		public string MetadataDisplayName { get; }

		public string Description { get; }

		/// <summary>Reads the variant data; null when the file has none.</summary>
		public Stream ReadVariantDataStream() => ReadPart(s_dataPartUri);

		/// <summary>Reads the variant properties; null when the file has none.</summary>
		public Stream ReadVariantPropertiesStream() => ReadPart(s_propertiesPartUri);

		private Stream ReadPart(Uri partUri)
		{
			using (var package = Package.Open(m_fileName, FileMode.Open, FileAccess.Read))
			{
				if (!package.PartExists(partUri))
					return null;
				var result = new MemoryStream();
				using (var stream = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
					stream.CopyTo(result);
				result.Position = 0;
				return result;
			}
		}
	}

	/// <summary>
	/// A variant of a device, as device descriptions build their variant data for it.
	/// </summary>
	public class Variant
	{
		public Variant(string name, Version version)
		{
			Name = name;
			Version = version;
		}

		public string Name { get; }

		public Version Version { get; }
	}
}

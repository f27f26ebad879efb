using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The capabilities tokens (device variants) known to this computer, kept as token files in a folder of the
	/// hidden store: tokens are added as they come from devices, setup files and token files, and looked up by device
	/// type, variant name, variant version and serial number.
	/// </summary>
	public sealed class CapabilitiesTokenCache
	{
		private const string s_source = "Capabilities token cache";
		private static readonly Lazy<CapabilitiesTokenCache> s_instance =
			new Lazy<CapabilitiesTokenCache>(() => new CapabilitiesTokenCache(ApplicationDetails.GetHiddenSubStore("CapabilitiesTokens")));

		private readonly object m_lock = new object();
		private List<CapabilitiesTokenPackage> m_tokens;

		/// <summary>Initializes a new instance of the cache over the given folder.</summary>
		/// <param name="folder">The folder holding the token files; created if needed.</param>
		public CapabilitiesTokenCache(string folder)
		{
			if (string.IsNullOrEmpty(folder))
				throw new ArgumentNullException(nameof(folder));
			Folder = Directory.CreateDirectory(folder).FullName;
		}

		/// <summary>Gets the cache of this computer.</summary>
		public static CapabilitiesTokenCache Instance => s_instance.Value;

		/// <summary>Gets the folder holding the token files.</summary>
		public string Folder { get; }

		/// <summary>Adds a token read from a stream (a token file's content), replacing a token of the same device type, variant, version and serial number.</summary>
		/// <exception cref="FileFormatException">The stream does not hold a capabilities token.</exception>
		public void Add(Stream stream)
		{
			using (AddAndUnwrap(stream))
			{
			}
		}

		/// <summary>Adds a token read from a stream and returns it.</summary>
		/// <returns>The token added, opened from its file in the cache.</returns>
		/// <exception cref="FileFormatException">The stream does not hold a capabilities token.</exception>
		public CapabilitiesTokenPackage AddAndUnwrap(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));

			var content = new MemoryStream();
			stream.CopyTo(content);
			content.Position = 0;

			string fileName;
			using (var token = CapabilitiesTokenPackage.Open(content))
			{
				if (token == null || string.IsNullOrEmpty(token.MetadataName) || string.IsNullOrEmpty(token.VariantName))
					throw new FileFormatException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Exception_CapabilitiesTokenCouldNotBeRead, stream is FileStream file ? file.Name : stream.ToString()));
				fileName = Path.Combine(Folder, GetFileName(token));
			}

			lock (m_lock)
			{
				File.WriteAllBytes(fileName, content.ToArray());
				var added = CapabilitiesTokenPackage.Open(fileName);
				if (m_tokens != null && added != null)
				{
					m_tokens.RemoveAll(existing => IsSameToken(existing, added));
					m_tokens.Add(CapabilitiesTokenPackage.Open(fileName));
				}
				return added;
			}
		}

		/// <summary>Gets the device types (metadata names) there are tokens for.</summary>
		public IEnumerable<string> GetDeviceTypes()
		{
			return Tokens.Select(token => token.MetadataName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>Gets the tokens of a device type, one per variant name and version.</summary>
		public IEnumerable<CapabilitiesTokenPackage> GetVariants(string deviceName)
		{
			return Tokens
				.Where(token => IsDevice(token, deviceName))
				.GroupBy(token => token.VariantName + "\n" + token.VariantVersion)
				.Select(group => group.First())
				.ToList();
		}

		/// <summary>Gets the token of a variant version for a device, or null.</summary>
		/// <param name="deviceName">The device type (metadata name).</param>
		/// <param name="variantVersion">The variant version.</param>
		/// <param name="variantName">The variant name.</param>
		/// <param name="serialNumber">The serial number of the device; a token for serial number 0 serves any device.</param>
		public CapabilitiesTokenPackage GetToken(string deviceName, Version variantVersion, string variantName, int serialNumber)
		{
			if (variantVersion == null)
				return null;
			return Candidates(deviceName, variantName, serialNumber)
				.Where(token => token.VariantVersion == variantVersion)
				.OrderByDescending(token => token.SerialNumber)
				.FirstOrDefault();
		}

		/// <summary>Gets the token of the latest variant version of a major version for a device, or null.</summary>
		public CapabilitiesTokenPackage GetToken(string deviceName, int majorVersion, string variantName, int serialNumber)
		{
			return Candidates(deviceName, variantName, serialNumber)
				.Where(token => token.VariantVersion != null && token.VariantVersion.Major == majorVersion)
				.OrderByDescending(token => token.VariantVersion)
				.ThenByDescending(token => token.SerialNumber)
				.FirstOrDefault();
		}

		/// <summary>Gets a token of a variant version whatever device it was issued for, or null.</summary>
		public CapabilitiesTokenPackage GetTokenFromVariant(string deviceName, Version variantVersion, string variantName)
		{
			return Tokens.FirstOrDefault(token => IsDevice(token, deviceName) && token.VariantName == variantName && token.VariantVersion == variantVersion);
		}

		private IEnumerable<CapabilitiesTokenPackage> Candidates(string deviceName, string variantName, int serialNumber)
		{
			return Tokens.Where(token => IsDevice(token, deviceName) && token.VariantName == variantName &&
				(token.SerialNumber == serialNumber || token.SerialNumber == 0));
		}

		private List<CapabilitiesTokenPackage> Tokens
		{
			get
			{
				lock (m_lock)
				{
					if (m_tokens == null)
					{
						m_tokens = new List<CapabilitiesTokenPackage>();
						foreach (var file in Directory.GetFiles(Folder, "*" + CapabilitiesTokenPackage.FileExtensionWithPeriod))
						{
							var token = CapabilitiesTokenPackage.Open(file);
							if (token != null)
								m_tokens.Add(token);
							else
								Log.Add(Severity.Warning, s_source, "The token file {0} could not be read.", file);
						}
					}
					return m_tokens.ToList();
				}
			}
		}

		private static bool IsDevice(CapabilitiesTokenPackage token, string deviceName)
		{
			return string.Equals(token.MetadataName, deviceName, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsSameToken(CapabilitiesTokenPackage a, CapabilitiesTokenPackage b)
		{
			return IsDevice(a, b.MetadataName) && a.VariantName == b.VariantName && a.VariantVersion == b.VariantVersion && a.SerialNumber == b.SerialNumber;
		}

		private static string GetFileName(CapabilitiesTokenPackage token)
		{
			var name = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}", token.MetadataName, token.VariantName, token.VariantVersion, token.SerialNumber);
			var invalid = Path.GetInvalidFileNameChars();
			var builder = new StringBuilder(name.Length);
			foreach (var character in name)
				builder.Append(invalid.Contains(character) ? '_' : character);
			return builder + CapabilitiesTokenPackage.FileExtensionWithPeriod;
		}
	}
}

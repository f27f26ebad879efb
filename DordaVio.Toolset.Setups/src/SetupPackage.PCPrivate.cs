using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The setup that a device's PC private data set carries (its "Setup.Binary" data set, a setup
	/// package as the Toolset saves it) and the capabilities tokens of legacy metadata files.
	/// </summary>
	public sealed partial class SetupPackage
	{
		/// <summary>
		/// Writes the setup that a PC private store carries to a new temporary setup file.
		/// </summary>
		/// <param name="metafileName">The metafile name of the device the store came from.</param>
		/// <param name="pcPrivateStore">The PC private store.</param>
		/// <param name="metadataCache">The metadata cache the setup's metadata is found in.</param>
		/// <param name="fileName">The path of the file written; <c>null</c> when the store carries no setup.</param>
		/// <returns><c>true</c> if the store carries a setup.</returns>
		public static bool CreateTemporaryFileFromPCPrivate(string metafileName, IDataSetStore pcPrivateStore, MetadataCache metadataCache, out string fileName)
		{
			fileName = null;
			using (Stream setup = CreateStreamFromPCPrivate(metafileName, pcPrivateStore, metadataCache))
			{
				if (setup == null)
				{
					return false;
				}

				fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + MetadataPackage.FileExtensionWithPeriod);
				using (FileStream file = File.Create(fileName))
				{
					setup.CopyTo(file);
				}
			}
			return true;
		}

		/// <summary>
		/// Copies the setup that a PC private store carries into a stream of its own.
		/// </summary>
		/// <returns>The setup, from its start; <c>null</c> when the store carries no setup.</returns>
		public static Stream CreateStreamFromPCPrivate(string metafileName, IDataSetStore pcPrivateStore, MetadataCache metadataCache)
		{
			if (pcPrivateStore == null)
			{
				throw new ArgumentNullException(nameof(pcPrivateStore));
			}

			if (!pcPrivateStore.DataSets.TryGetValue(DataSetStoreOperations.SetupDataSetName, out Stream dataSet))
			{
				return null;
			}

			var copy = new MemoryStream();
			dataSet.Seek(0, SeekOrigin.Begin);
			dataSet.CopyTo(copy);
			copy.Position = 0;
			return copy;
		}

		/// <summary>
		/// Adds the capabilities tokens that a legacy metadata file holds to the token cache.
		/// </summary>
		public static void CacheCapabilities(string legacyMetadataFilePath)
		{
			using (Package package = Package.Open(legacyMetadataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				foreach (PackagePart part in package.GetParts().Where(p => p.Uri.OriginalString.EndsWith(CapabilitiesTokenPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase)))
				{
					using (Stream token = part.GetStream(FileMode.Open, FileAccess.Read))
					{
						CapabilitiesTokenCache.Instance.Add(token);
					}
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The signed properties of a variant: the protection codes that lock setups of the variant (empty when it has none).
	/// </summary>
	[Serializable]
	public class VariantProperties
	{
		private const int s_currentVersion = 1;

		/// <summary>Gets the encrypted protection code of the variant.</summary>
		public ICollection<byte> EncryptedProtectionCode { get; private set; } = new byte[0];

		/// <summary>Gets the encrypted protection code of the series of the variant.</summary>
		public ICollection<byte> EncryptedSeriesProtectionCode { get; private set; } = new byte[0];

		/// <summary>Reads the properties from a stream written in the variant properties format.</summary>
		public void Read(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			var reader = new BinaryReader(stream);
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);
			EncryptedProtectionCode = reader.ReadBytes(reader.ReadInt32());
			EncryptedSeriesProtectionCode = reader.ReadBytes(reader.ReadInt32());
		}
	}
}

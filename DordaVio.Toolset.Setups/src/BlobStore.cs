using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Named binary objects that setup nodes keep beside the setup data (in the setup file, and sent to the device as
	/// one data set).
	/// </summary>
	public sealed class BlobStore : IBlobStore, IDisposable
	{
		private const int s_currentVersion = 1;
		private readonly Dictionary<string, byte[]> m_blobs = new Dictionary<string, byte[]>(StringComparer.Ordinal);

		/// <summary>Gets the names of the blobs.</summary>
		public IEnumerable<string> Names => m_blobs.Keys.ToList();

		/// <summary>Adds or replaces a blob.</summary>
		public void Set(string name, byte[] data)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));
			m_blobs[name] = data ?? throw new ArgumentNullException(nameof(data));
		}

		/// <summary>Gets a blob.</summary>
		/// <returns>true if a blob has the name.</returns>
		public bool TryGet(string name, out byte[] data)
		{
			return m_blobs.TryGetValue(name, out data);
		}

		/// <summary>Writes the whole store into a new stream, positioned at its start.</summary>
		public Stream ToStream()
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			writer.Write(s_currentVersion);
			writer.Write(m_blobs.Count);
			foreach (var blob in m_blobs)
			{
				writer.Write(blob.Key);
				writer.Write(blob.Value.Length);
				writer.Write(blob.Value);
			}
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		/// <summary>Reads a store written by <see cref="ToStream"/>.</summary>
		public static BlobStore FromStream(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			var reader = new BinaryReader(stream);
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);
			var store = new BlobStore();
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var name = reader.ReadString();
				store.m_blobs[name] = reader.ReadBytes(reader.ReadInt32());
			}
			return store;
		}

		public void Dispose()
		{
			m_blobs.Clear();
		}
	}
}

// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the plain
// message format its telemetry server, live readers and forwarders use on TCP (and UDP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DataAccessEngine
{
	/// <summary>
	/// A message is [int length][byte kind][payload]; texts and lists as PdsDocument writes them.
	/// </summary>
	public static class TelemetryWire
	{
		// Client to server
		public const byte Hello = 1;
		public const byte Request = 2;
		public const byte Revoke = 3;
		// Server to client
		public const byte Setup = 10;
		public const byte Data = 11;
		public const byte Event = 12;
		public const byte Properties = 13;
		public const byte Ping = 14;

		public static byte[] Build(byte kind, Action<BinaryWriter> payload)
		{
			MemoryStream body = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8);
			writer.Write(kind);
			payload(writer);
			writer.Flush();
			byte[] message = new byte[4 + body.Length];
			BitConverter.GetBytes((int)body.Length).CopyTo(message, 0);
			body.ToArray().CopyTo(message, 4);
			return message;
		}

		/// <summary>
		/// Reads one message body (kind and payload); null when the stream has ended.
		/// </summary>
		public static BinaryReader Receive(Stream stream)
		{
			byte[] length = ReadExactly(stream, 4);
			if (length == null)
			{
				return null;
			}
			byte[] body = ReadExactly(stream, BitConverter.ToInt32(length, 0));
			return body == null ? null : new BinaryReader(new MemoryStream(body), Encoding.UTF8);
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0)
				{
					return null;
				}
				read += n;
			}
			return buffer;
		}

		public static void WriteIds(BinaryWriter writer, ICollection<long> ids)
		{
			writer.Write(ids.Count);
			foreach (long id in ids)
			{
				writer.Write(id);
			}
		}

		public static long[] ReadIds(BinaryReader reader)
		{
			long[] ids = new long[reader.ReadInt32()];
			for (int i = 0; i < ids.Length; i++)
			{
				ids[i] = reader.ReadInt64();
			}
			return ids;
		}

		public static void WriteProperties(BinaryWriter writer, IDictionary<string, string> properties)
		{
			writer.Write(properties.Count);
			foreach (KeyValuePair<string, string> property in properties)
			{
				writer.Write(property.Key);
				PdsDocument.WriteText(writer, property.Value);
			}
		}

		public static Dictionary<string, string> ReadProperties(BinaryReader reader)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string key = reader.ReadString();
				properties[key] = PdsDocument.ReadText(reader);
			}
			return properties;
		}
	}
}

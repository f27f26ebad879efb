// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the logged
// data of one file (or one live connection) and the engine's own plain file format for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The engine's data types. The creator side spells them internalDataType_*, the modify side
/// INTERNAL_*; both name the same values.
/// </summary>
public enum tagInternalDataType
{
	internalDataType_U8 = 0,
	internalDataType_S8 = 1,
	internalDataType_U16 = 2,
	internalDataType_S16 = 3,
	internalDataType_U32 = 4,
	internalDataType_S32 = 5,
	internalDataType_F32 = 6,
	internalDataType_F64 = 7,
	INTERNAL_U8 = internalDataType_U8,
	INTERNAL_S8 = internalDataType_S8,
	INTERNAL_U16 = internalDataType_U16,
	INTERNAL_S16 = internalDataType_S16,
	INTERNAL_U32 = internalDataType_U32,
	INTERNAL_S32 = internalDataType_S32,
	INTERNAL_F32 = internalDataType_F32,
	INTERNAL_F64 = internalDataType_F64,
}

namespace DataAccessEngine
{
	public enum ChannelKind
	{
		Basic = 0,
		Normalized = 1,
		Math = 2,
	}

	/// <summary>
	/// A channel: its definition and its samples (raw values as written, in time order).
	/// </summary>
	public sealed class PdsChannel
	{
		public string Name;
		public ChannelKind Kind;
		public tagInternalDataType DataType;
		public tagInternalDataType RawDataType;
		public int Quantity;
		public int DisplayUnit;
		public string UserUnit;
		public double Gain = 1;
		public double Offset;
		public string Pcode;
		public bool IsWatch;
		public string Description;
		public string Colour;
		public double DisplayMin;
		public double DisplayMax;
		public double AlarmMin;
		public double AlarmMax;
		public int DecimalPlaces;
		public bool Autoscale;
		public List<string> Groups = new List<string>();
		public List<long> Times = new List<long>();
		public List<double> Values = new List<double>();

		/// <summary>
		/// A copy of the definition without samples.
		/// </summary>
		public PdsChannel CloneDefinition()
		{
			PdsChannel copy = (PdsChannel)MemberwiseClone();
			copy.Groups = new List<string>(Groups);
			copy.Times = new List<long>();
			copy.Values = new List<double>();
			return copy;
		}
	}

	public sealed class PdsEventRecord
	{
		public string Name;
		public long Time;
		public string Message;
		public string Source;
		public int Priority;
		public byte[] Information;
		public List<string> Groups = new List<string>();
	}

	public sealed class PdsBlob
	{
		public string Name;
		public Guid Type;
		public byte[] Data;
	}

	public sealed class PdsConstant
	{
		public string Name;
		public double Value;
		public string Unit;
	}

	/// <summary>
	/// Everything one data file holds. Writes and reads lock the document itself.
	/// </summary>
	public sealed class PdsDocument
	{
		public const int FormatVersion = 1;
		private static readonly byte[] s_magic = Encoding.ASCII.GetBytes("DVPDSENG");

		public bool IsLittleEndian = true;
		public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
		public readonly List<string> Groups = new List<string>();
		public readonly List<PdsChannel> Channels = new List<PdsChannel>();
		public readonly List<PdsEventRecord> Events = new List<PdsEventRecord>();
		public readonly List<PdsBlob> Blobs = new List<PdsBlob>();
		public readonly List<PdsConstant> Constants = new List<PdsConstant>();

		public PdsChannel FindChannel(string name)
		{
			return Channels.FirstOrDefault(c => c.Name == name);
		}

		/// <summary>
		/// Adds a channel definition; its groups must have been added first.
		/// </summary>
		public int AddChannel(PdsChannel channel)
		{
			if (FindChannel(channel.Name) != null)
			{
				return HResults.E_ITEMALREADYEXISTS;
			}
			if (channel.Groups.Any(g => !Groups.Contains(g)))
			{
				return HResults.E_GROUP_NOT_FOUND;
			}
			Channels.Add(channel);
			return HResults.S_OK;
		}

		/// <summary>
		/// Adds samples to a channel. The times of one block must rise; a block that starts before
		/// data already held is merged in time order.
		/// </summary>
		public int AddChannelData(string name, tagInternalDataType type, long[] times, double[] values)
		{
			PdsChannel channel = FindChannel(name);
			if (channel == null)
			{
				return HResults.E_CHANNELNOTFOUND;
			}
			if (channel.Kind == ChannelKind.Math)
			{
				return HResults.E_ISMATHCHANNEL;
			}
			if (type != channel.RawDataType)
			{
				return HResults.E_INVALIDDATATYPE;
			}
			for (int i = 1; i < times.Length; i++)
			{
				if (times[i] <= times[i - 1])
				{
					return HResults.E_READERRORAPERIODIC;
				}
			}
			bool inOrder = times.Length == 0 || channel.Times.Count == 0 || times[0] > channel.Times[channel.Times.Count - 1];
			channel.Times.AddRange(times);
			channel.Values.AddRange(values);
			if (!inOrder)
			{
				int[] order = Enumerable.Range(0, channel.Times.Count).OrderBy(i => channel.Times[i]).ToArray();
				List<long> sortedTimes = order.Select(i => channel.Times[i]).ToList();
				List<double> sortedValues = order.Select(i => channel.Values[i]).ToList();
				channel.Times = sortedTimes;
				channel.Values = sortedValues;
			}
			return HResults.S_OK;
		}

		public void SetBlob(string name, Guid type, byte[] data)
		{
			Blobs.RemoveAll(b => b.Name == name);
			Blobs.Add(new PdsBlob { Name = name, Type = type, Data = (byte[])data.Clone() });
		}

		public void SetConstant(string name, double value, string unit)
		{
			Constants.RemoveAll(c => c.Name == name);
			Constants.Add(new PdsConstant { Name = name, Value = value, Unit = unit });
		}

		#region File format
		public void Write(Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
			writer.Write(s_magic);
			writer.Write(FormatVersion);
			writer.Write(IsLittleEndian);
			WriteDefinitions(writer);
			foreach (PdsChannel channel in Channels)
			{
				writer.Write(channel.Times.Count);
				for (int i = 0; i < channel.Times.Count; i++)
				{
					writer.Write(channel.Times[i]);
					writer.Write(channel.Values[i]);
				}
			}
			writer.Write(Events.Count);
			foreach (PdsEventRecord record in Events)
			{
				WriteEvent(writer, record);
			}
			writer.Flush();
		}

		/// <summary>
		/// Reads a document; a stream that is not in this format gives E_BADFILE, another format
		/// version E_BADFILEVERSION.
		/// </summary>
		public static int Read(Stream stream, out PdsDocument document)
		{
			document = null;
			try
			{
				BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
				byte[] magic = reader.ReadBytes(s_magic.Length);
				if (!magic.SequenceEqual(s_magic))
				{
					return HResults.E_BADFILE;
				}
				if (reader.ReadInt32() != FormatVersion)
				{
					return HResults.E_BADFILEVERSION;
				}
				PdsDocument result = new PdsDocument();
				result.IsLittleEndian = reader.ReadBoolean();
				result.ReadDefinitions(reader);
				foreach (PdsChannel channel in result.Channels)
				{
					int count = reader.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						channel.Times.Add(reader.ReadInt64());
						channel.Values.Add(reader.ReadDouble());
					}
				}
				int events = reader.ReadInt32();
				for (int i = 0; i < events; i++)
				{
					result.Events.Add(ReadEvent(reader));
				}
				document = result;
				return HResults.S_OK;
			}
			catch (EndOfStreamException)
			{
				return HResults.E_BADFILE;
			}
			catch (ArgumentException)
			{
				// A corrupt length or text in the stream.
				return HResults.E_BADFILE;
			}
		}

		/// <summary>
		/// Writes everything but the samples and events: the part a live connection sends as its setup.
		/// </summary>
		public void WriteDefinitions(BinaryWriter writer)
		{
			writer.Write(Properties.Count);
			foreach (KeyValuePair<string, string> property in Properties)
			{
				writer.Write(property.Key);
				WriteText(writer, property.Value);
			}
			WriteList(writer, Groups);
			writer.Write(Channels.Count);
			foreach (PdsChannel c in Channels)
			{
				writer.Write(c.Name);
				writer.Write((int)c.Kind);
				writer.Write((int)c.DataType);
				writer.Write((int)c.RawDataType);
				writer.Write(c.Quantity);
				writer.Write(c.DisplayUnit);
				WriteText(writer, c.UserUnit);
				writer.Write(c.Gain);
				writer.Write(c.Offset);
				WriteText(writer, c.Pcode);
				writer.Write(c.IsWatch);
				WriteText(writer, c.Description);
				WriteText(writer, c.Colour);
				writer.Write(c.DisplayMin);
				writer.Write(c.DisplayMax);
				writer.Write(c.AlarmMin);
				writer.Write(c.AlarmMax);
				writer.Write(c.DecimalPlaces);
				writer.Write(c.Autoscale);
				WriteList(writer, c.Groups);
			}
			writer.Write(Blobs.Count);
			foreach (PdsBlob blob in Blobs)
			{
				writer.Write(blob.Name);
				writer.Write(blob.Type.ToByteArray());
				writer.Write(blob.Data.Length);
				writer.Write(blob.Data);
			}
			writer.Write(Constants.Count);
			foreach (PdsConstant constant in Constants)
			{
				writer.Write(constant.Name);
				writer.Write(constant.Value);
				WriteText(writer, constant.Unit);
			}
		}

		public void ReadDefinitions(BinaryReader reader)
		{
			Properties.Clear();
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string key = reader.ReadString();
				Properties[key] = ReadText(reader);
			}
			Groups.Clear();
			Groups.AddRange(ReadList(reader));
			Channels.Clear();
			count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				PdsChannel c = new PdsChannel();
				c.Name = reader.ReadString();
				c.Kind = (ChannelKind)reader.ReadInt32();
				c.DataType = (tagInternalDataType)reader.ReadInt32();
				c.RawDataType = (tagInternalDataType)reader.ReadInt32();
				c.Quantity = reader.ReadInt32();
				c.DisplayUnit = reader.ReadInt32();
				c.UserUnit = ReadText(reader);
				c.Gain = reader.ReadDouble();
				c.Offset = reader.ReadDouble();
				c.Pcode = ReadText(reader);
				c.IsWatch = reader.ReadBoolean();
				c.Description = ReadText(reader);
				c.Colour = ReadText(reader);
				c.DisplayMin = reader.ReadDouble();
				c.DisplayMax = reader.ReadDouble();
				c.AlarmMin = reader.ReadDouble();
				c.AlarmMax = reader.ReadDouble();
				c.DecimalPlaces = reader.ReadInt32();
				c.Autoscale = reader.ReadBoolean();
				c.Groups = ReadList(reader);
				Channels.Add(c);
			}
			Blobs.Clear();
			count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				PdsBlob blob = new PdsBlob();
				blob.Name = reader.ReadString();
				blob.Type = new Guid(reader.ReadBytes(16));
				blob.Data = ReadBytes(reader, reader.ReadInt32());
				Blobs.Add(blob);
			}
			Constants.Clear();
			count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				Constants.Add(new PdsConstant { Name = reader.ReadString(), Value = reader.ReadDouble(), Unit = ReadText(reader) });
			}
		}

		public static void WriteEvent(BinaryWriter writer, PdsEventRecord record)
		{
			writer.Write(record.Name);
			writer.Write(record.Time);
			WriteText(writer, record.Message);
			WriteText(writer, record.Source);
			writer.Write(record.Priority);
			writer.Write(record.Information != null);
			if (record.Information != null)
			{
				writer.Write(record.Information.Length);
				writer.Write(record.Information);
			}
			WriteList(writer, record.Groups);
		}

		public static PdsEventRecord ReadEvent(BinaryReader reader)
		{
			PdsEventRecord record = new PdsEventRecord();
			record.Name = reader.ReadString();
			record.Time = reader.ReadInt64();
			record.Message = ReadText(reader);
			record.Source = ReadText(reader);
			record.Priority = reader.ReadInt32();
			if (reader.ReadBoolean())
			{
				record.Information = ReadBytes(reader, reader.ReadInt32());
			}
			record.Groups = ReadList(reader);
			return record;
		}

		public static void WriteText(BinaryWriter writer, string text)
		{
			writer.Write(text != null);
			if (text != null)
			{
				writer.Write(text);
			}
		}

		public static string ReadText(BinaryReader reader)
		{
			return reader.ReadBoolean() ? reader.ReadString() : null;
		}

		private static void WriteList(BinaryWriter writer, List<string> items)
		{
			writer.Write(items.Count);
			foreach (string item in items)
			{
				writer.Write(item);
			}
		}

		private static List<string> ReadList(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			List<string> items = new List<string>();
			for (int i = 0; i < count; i++)
			{
				items.Add(reader.ReadString());
			}
			return items;
		}

		private static byte[] ReadBytes(BinaryReader reader, int count)
		{
			byte[] data = reader.ReadBytes(count);
			if (data.Length != count)
			{
				throw new EndOfStreamException();
			}
			return data;
		}
		#endregion
	}
}

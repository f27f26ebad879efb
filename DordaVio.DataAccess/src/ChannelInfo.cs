using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using DataAccessEngine;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Describes a channel of a data file.
	/// </summary>
	public sealed class ChannelInfo
	{
		internal ChannelInfo(PdsChannel channel)
		{
			Name = channel.Name;
			DataType = InternalDataTypes.ToDataType(channel.DataType);
			RawDataType = InternalDataTypes.ToDataType(channel.RawDataType);
			Quantity = (Quantity)channel.Quantity;
			Gain = channel.Gain;
			Offset = channel.Offset;
			IsNormalized = channel.Kind == ChannelKind.Normalized;
			IsMath = channel.Kind == ChannelKind.Math;
			IsWatch = channel.IsWatch;
			Groups = channel.Groups.AsReadOnly();
			Properties = new ChannelDisplayProperties
			{
				Description = channel.Description,
				UserUnit = channel.UserUnit,
				DisplayUnit = (Unit)channel.DisplayUnit,
				DisplayMin = channel.DisplayMin,
				DisplayMax = channel.DisplayMax,
				AlarmMin = channel.AlarmMin,
				AlarmMax = channel.AlarmMax,
				DecimalPlaces = channel.DecimalPlaces,
				Autoscale = channel.Autoscale,
			};
			// The colour is kept as "0xRRGGBB".
			int rgb;
			if (channel.Colour != null && channel.Colour.StartsWith("0x", StringComparison.Ordinal)
				&& Int32.TryParse(channel.Colour.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
			{
				Properties.Color = Color.FromArgb(255, Color.FromArgb(rgb));
			}
		}

		public string Name { get; private set; }

		/// <summary>The type of the values read back.</summary>
		public DataType DataType { get; private set; }

		/// <summary>The type of the values written.</summary>
		public DataType RawDataType { get; private set; }

		public Quantity Quantity { get; private set; }

		public double Gain { get; private set; }

		public double Offset { get; private set; }

		public bool IsNormalized { get; private set; }

		public bool IsMath { get; private set; }

		public bool IsWatch { get; private set; }

		public IList<string> Groups { get; private set; }

		public ChannelDisplayProperties Properties { get; private set; }
	}

	/// <summary>
	/// Describes the events of one name.
	/// </summary>
	public sealed class EventInfo
	{
		internal EventInfo(string name, int count)
		{
			Name = name;
			Count = count;
		}

		public string Name { get; private set; }

		/// <summary>The number of events of this name.</summary>
		public int Count { get; private set; }
	}

	/// <summary>
	/// One event of a data file.
	/// </summary>
	public sealed class PdsEvent
	{
		internal PdsEvent(PdsEventRecord record)
		{
			Name = record.Name;
			Time = record.Time;
			Message = record.Message;
			Source = record.Source;
			Priority = record.Priority;
			Information = record.Information;
			Groups = record.Groups.AsReadOnly();
		}

		public string Name { get; private set; }
		public long Time { get; private set; }
		public string Message { get; private set; }
		public string Source { get; private set; }
		public int Priority { get; private set; }
		public byte[] Information { get; private set; }
		public IList<string> Groups { get; private set; }
	}

	/// <summary>
	/// Describes a blob (a named block of bytes of a given type) of a data file.
	/// </summary>
	public sealed class BlobInfo
	{
		internal BlobInfo(PdsBlob blob)
		{
			Name = blob.Name;
			Type = blob.Type;
			Size = blob.Data.Length;
		}

		public string Name { get; private set; }
		public Guid Type { get; private set; }
		public int Size { get; private set; }
	}

	/// <summary>
	/// A named constant of a data file.
	/// </summary>
	public sealed class Constant
	{
		internal Constant(PdsConstant constant)
		{
			Name = constant.Name;
			Value = constant.Value;
			Unit = constant.Unit;
		}

		public string Name { get; private set; }
		public double Value { get; private set; }
		public string Unit { get; private set; }
	}

	/// <summary>
	/// Maps between the managed data types and the engine's.
	/// </summary>
	internal static class InternalDataTypes
	{
		public static tagInternalDataType Of<T>()
		{
			Type type = typeof(T);
			if (type == typeof(byte)) return tagInternalDataType.INTERNAL_U8;
			if (type == typeof(sbyte)) return tagInternalDataType.INTERNAL_S8;
			if (type == typeof(ushort)) return tagInternalDataType.INTERNAL_U16;
			if (type == typeof(short)) return tagInternalDataType.INTERNAL_S16;
			if (type == typeof(uint)) return tagInternalDataType.INTERNAL_U32;
			if (type == typeof(int)) return tagInternalDataType.INTERNAL_S32;
			if (type == typeof(float)) return tagInternalDataType.INTERNAL_F32;
			if (type == typeof(double)) return tagInternalDataType.INTERNAL_F64;
			throw new ArgumentException("dataType");
		}

		public static double[] ToDoubles<T>(T[] data)
		{
			return Array.ConvertAll(data, v => Convert.ToDouble(v, CultureInfo.InvariantCulture));
		}

		public static DataType ToDataType(tagInternalDataType dataType)
		{
			switch (dataType)
			{
				case tagInternalDataType.INTERNAL_U8: return DataType.U8;
				case tagInternalDataType.INTERNAL_S8: return DataType.S8;
				case tagInternalDataType.INTERNAL_U16: return DataType.U16;
				case tagInternalDataType.INTERNAL_S16: return DataType.S16;
				case tagInternalDataType.INTERNAL_U32: return DataType.U32;
				case tagInternalDataType.INTERNAL_S32: return DataType.S32;
				case tagInternalDataType.INTERNAL_F32: return DataType.F32;
				default: return DataType.F64;
			}
		}
	}
}

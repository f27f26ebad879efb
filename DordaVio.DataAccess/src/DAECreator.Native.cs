using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataAccessEngine;
using DordaVio.Calibration;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	public abstract partial class DAECreator
	{
		/// <summary>
		/// Adds a custom group that channels can then name.
		/// </summary>
		public unsafe void AddGroup(string name)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			Check(GetCreator()->AddGroup(name));
		}

		/// <summary>
		/// Adds a named block of bytes of the given type; a blob of the same name is replaced.
		/// </summary>
		public unsafe void AddBlob(string name, Guid type, byte[] data)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			Check(GetCreator()->AddBlob(name, type, data));
		}

		internal unsafe CInternalDAECreator* GetNativeCreator()
		{
			return GetCreator();
		}

		internal void AddBasicChannelCore(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			tagInternalDataType type = ConvertDataType(dataType);
			AddChannelCore(BuildChannel(name, ChannelKind.Basic, type, type, quantity, 1, 0, null, isWatch, properties, groups));
		}

		internal void AddNormalizedChannelCore(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset,
			ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			AddChannelCore(BuildChannel(name, ChannelKind.Normalized, ConvertDataType(returnedDataType), ConvertDataType(rawDataType), quantity, gain, offset, null, isWatch, properties, groups));
		}

		/// <summary>
		/// The cpcode is kept as its XML.
		/// </summary>
		internal void AddMathChannelCore(string name, DataType dataType, Quantity quantity, PcodeRecord pcode, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (pcode == null)
			{
				throw new ArgumentNullException("pcode");
			}
			StringWriter xml = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
			m_pcodeSerializer.Serialize(xml, pcode);
			tagInternalDataType type = ConvertDataType(dataType);
			AddChannelCore(BuildChannel(name, ChannelKind.Math, type, type, quantity, 1, 0, xml.ToString(), isWatch, properties, groups));
		}

		private unsafe void AddChannelCore(PdsChannel channel)
		{
			Check(GetCreator()->AddChannel(channel));
		}

		/// <summary>
		/// Builds the engine's channel definition. A channel given only unit text takes its
		/// quantity and display unit from that text where the units database knows it.
		/// </summary>
		internal static PdsChannel BuildChannel(string name, ChannelKind kind, tagInternalDataType dataType, tagInternalDataType rawDataType, Quantity quantity,
			double gain, double offset, string pcode, bool isWatch, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			Unit displayUnit = properties.DisplayUnit;
			if (quantity == Quantity.None && !String.IsNullOrEmpty(properties.UserUnit))
			{
				string unitText = properties.UserUnit;
				LookupUnit(ref unitText, ref quantity, ref displayUnit);
			}
			return new PdsChannel
			{
				Name = name,
				Kind = kind,
				DataType = dataType,
				RawDataType = rawDataType,
				Quantity = (int)quantity,
				DisplayUnit = (int)displayUnit,
				UserUnit = properties.UserUnit,
				Gain = gain,
				Offset = offset,
				Pcode = pcode,
				IsWatch = isWatch,
				Description = properties.Description,
				Colour = FormatColour(properties.Color),
				DisplayMin = properties.DisplayMin,
				DisplayMax = properties.DisplayMax,
				AlarmMin = properties.AlarmMin,
				AlarmMax = properties.AlarmMax,
				DecimalPlaces = properties.DecimalPlaces,
				Autoscale = properties.Autoscale,
				Groups = groups == null ? new List<string>() : groups.ToList(),
			};
		}

		internal static void Check(int hr)
		{
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Changes an open data file; the changes are saved when the file is closed.
	/// </summary>
	public interface IPdsModify
	{
		event EventHandler ChannelsChanged;

		event EventHandler EventsChanged;

		event EventHandler BlobsChanged;

		event EventHandler ConstantsChanged;

		event ChannelDataChangedHandler ChannelDataChanged;

		void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, IEnumerable<string> groups);

		void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties, IEnumerable<string> groups);

		void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties);

		void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties);

		void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset, ChannelDisplayProperties properties, IEnumerable<string> groups);

		void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain, double offset, ChannelDisplayProperties properties, IEnumerable<string> groups);

		void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset, ChannelDisplayProperties properties);

		void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain, double offset, ChannelDisplayProperties properties);

		void AddSplitMarker(long time);

		void AddSplitMarker(long time, byte splitCode);

		/// <summary>
		/// Adds a constant, or changes the one of that name.
		/// </summary>
		void SetConstant(string name, double value, string unit);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, double[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, float[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, int[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, uint[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, short[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, ushort[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, sbyte[] data);

		void AddChannelData(string channelName, bool continuous, long[] aperiodicTimes, byte[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, double[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, float[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, int[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, uint[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, short[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, ushort[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, sbyte[] data);

		void AddChannelData(string channelName, long startTime, long interval, bool continuous, byte[] data);
	}

	public delegate void ChannelDataChangedHandler(object sender, ChannelDataChangedArgs e);
}

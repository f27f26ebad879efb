using System;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Writes channel data addressed by channel id.
	/// </summary>
	public interface IPdsIdDataWriter
	{
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, double[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, float[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, Int32[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, UInt32[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, Int16[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, UInt16[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, SByte[] data);
		void AddChannelData(UInt16 id, bool continuous, Int64[] aperiodicTimes, Byte[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, double[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, float[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, Int32[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, UInt32[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, Int16[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, UInt16[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, SByte[] data);
		void AddChannelData(UInt16 id, Int64 startTime, Int64 interval, bool continuous, Byte[] data);
	}
}

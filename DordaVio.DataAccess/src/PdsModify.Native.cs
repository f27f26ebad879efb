using System;
using System.Collections.Generic;
using DataAccessEngine;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	internal sealed partial class PdsModify
	{
		/// <summary>
		/// Points the modify object at a file's interfaces; null detaches it. The file is opened
		/// for writing only when first changed.
		/// </summary>
		internal unsafe void SetInterfaces(InternalPdsReaderInterfaces* pInterfaces)
		{
			m_pdsInterfaces = pInterfaces;
			m_pdsModify = null;
		}

		/// <summary>
		/// Opens the file for writing if that was not done yet.
		/// </summary>
		/// <exception cref="DataAccessException">No file is open, the file is read only, or
		/// another writer holds it.</exception>
		internal unsafe void CheckInitialized()
		{
			if (m_pdsInterfaces == null)
			{
				throw ErrorHandler.GetExceptionForHResult(ErrorHandler.E_FILENOTFOUND);
			}
			if (m_pdsModify == null)
			{
				CInternalPdsModify* pModify;
				int hr = m_pdsInterfaces->GetModify(out pModify);
				if (hr < 0)
				{
					throw ErrorHandler.GetExceptionForHResult(hr);
				}
				m_pdsModify = pModify;
			}
		}

		public unsafe void AddSplitMarker(long time, byte splitCode)
		{
			CheckInitialized();
			Check(m_pdsModify->AddSplitMarker(time, splitCode));
			OnEventsChanged(this, EventArgs.Empty);
		}

		public unsafe void SetConstant(string name, double value, string unit)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			CheckInitialized();
			Check(m_pdsModify->SetConstant(name, value, unit));
			OnConstantsChanged(this, EventArgs.Empty);
		}

		private unsafe void AddBasicChannelInternal(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			tagInternalDataType type = ConvertDataType(dataType);
			AddChannel(DAECreator.BuildChannel(name, ChannelKind.Basic, type, type, quantity, 1, 0, null, false, properties, groups));
		}

		private unsafe void AddNormalizedChannelInternal(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain,
			double offset, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			AddChannel(DAECreator.BuildChannel(name, ChannelKind.Normalized, ConvertDataType(returnedDataType), ConvertDataType(rawDataType), quantity, gain, offset, null, false, properties, groups));
		}

		private unsafe void AddChannel(PdsChannel channel)
		{
			CheckInitialized();
			Check(m_pdsModify->AddChannel(channel));
			OnChannelsChanged(this, EventArgs.Empty);
		}

		private void AddAperiodicChannelDataInternal<T>(string channelName, long[] aperiodicTimes, bool continuous, T[] data)
		{
			if (aperiodicTimes == null)
			{
				throw new ArgumentNullException("aperiodicTimes");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (aperiodicTimes.Length != data.Length)
			{
				throw new ArgumentException("Each value needs one time.", "aperiodicTimes");
			}
			AddData(channelName, aperiodicTimes, InternalDataTypes.Of<T>(), InternalDataTypes.ToDoubles(data));
		}

		private void AddChannelDataInternal<T>(string channelName, long startTime, long interval, bool continuous, T[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			long[] times = new long[data.Length];
			for (int i = 0; i < times.Length; i++)
			{
				times[i] = startTime + i * interval;
			}
			AddData(channelName, times, InternalDataTypes.Of<T>(), InternalDataTypes.ToDoubles(data));
		}

		private unsafe void AddData(string channelName, long[] times, tagInternalDataType type, double[] values)
		{
			if (String.IsNullOrEmpty(channelName))
			{
				throw new ArgumentNullException("channelName");
			}
			CheckInitialized();
			Check(m_pdsModify->AddChannelData(channelName, type, times, values));
			if (times.Length > 0)
			{
				OnChannelDataChanged(this, new ChannelDataChangedArgs(channelName, times[0], times[times.Length - 1]));
			}
		}

		private static void Check(int hr)
		{
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}

		private unsafe void ReleaseCommon()
		{
			SetInterfaces(null);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessEngine;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Writes data to a file created or opened by a <see cref="PdsFileCreator"/>. The file is
	/// saved and released on <see cref="Dispose"/>.
	/// </summary>
	public sealed unsafe class PdsFileWriter : IDisposable
	{
		private CInternalPdsFileWriter* m_pWriter;

		internal PdsFileWriter(CInternalPdsFileWriter* pWriter)
		{
			m_pWriter = pWriter;
		}

		internal bool IsDisposed
		{
			get { return m_pWriter == null; }
		}

		/// <summary>
		/// Replaces the outing information of the file.
		/// </summary>
		public void SetOutingInformation(PdsOutingInformation outingInformation)
		{
			if (outingInformation == null)
			{
				throw new ArgumentNullException("outingInformation");
			}
			DAECreator.Check(Writer->SetProperties(OutingInformation.FromPdsOutingInformation(outingInformation)));
		}

		public void AddEvent(string name, long time, string message, string source, int priority, byte[] information, IEnumerable<string> groups)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			DAECreator.Check(Writer->AddEvent(new PdsEventRecord
			{
				Name = name,
				Time = time,
				Message = message,
				Source = source,
				Priority = priority,
				Information = information == null ? null : (byte[])information.Clone(),
				Groups = groups == null ? new List<string>() : groups.ToList(),
			}));
		}

		public void AddBlob(string name, Guid type, byte[] data)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			DAECreator.Check(Writer->AddBlob(name, type, data));
		}

		/// <summary>
		/// Periodic data: sample i is at startTime + i * interval. The array type must be the
		/// channel's raw data type.
		/// </summary>
		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, double[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, float[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, int[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, uint[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, short[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, ushort[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, sbyte[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, bool continuous, byte[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		private void AddChannelDataInternal<T>(string channelName, long startTime, long interval, bool continuous, T[] data)
		{
			if (String.IsNullOrEmpty(channelName))
			{
				throw new ArgumentNullException("channelName");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			long[] times = new long[data.Length];
			for (int i = 0; i < times.Length; i++)
			{
				times[i] = startTime + i * interval;
			}
			DAECreator.Check(Writer->AddChannelData(channelName, InternalDataTypes.Of<T>(), times, InternalDataTypes.ToDoubles(data)));
		}

		public void Dispose()
		{
			if (m_pWriter != null)
			{
				CInternalPdsFileWriter* pWriter = m_pWriter;
				m_pWriter = null;
				DAECreator.Check(CInternalPdsFileWriter.Delete(pWriter));
			}
		}

		private CInternalPdsFileWriter* Writer
		{
			get
			{
				if (m_pWriter == null)
				{
					throw new ObjectDisposedException("PdsFileWriter");
				}
				return m_pWriter;
			}
		}
	}
}

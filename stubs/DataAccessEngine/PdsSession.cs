// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: one open
// data file (or one live connection's data), read, changed and written by the engine objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DataAccessEngine
{
	public sealed class PdsSession
	{
		private FileStream m_lock;
		private bool m_dirty;

		public PdsSession(PdsDocument document, string path, bool realTime)
		{
			Document = document;
			Path = path;
			RealTime = realTime;
		}

		public PdsDocument Document { get; private set; }

		/// <summary>The file; null for live data.</summary>
		public string Path { get; private set; }

		public bool RealTime { get; private set; }

		public bool IsWritable { get { return m_lock != null; } }

		/// <summary>
		/// Reads a whole file. The file may be open for writing elsewhere.
		/// </summary>
		public static int Load(string path, out PdsDocument document)
		{
			document = null;
			try
			{
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					return PdsDocument.Read(stream, out document);
				}
			}
			catch (FileNotFoundException)
			{
				return HResults.E_FILENOTFOUND;
			}
			catch (DirectoryNotFoundException)
			{
				return HResults.E_FILENOTFOUND;
			}
			catch (UnauthorizedAccessException)
			{
				return HResults.E_READERROR;
			}
			catch (IOException)
			{
				return HResults.E_READERROR;
			}
		}

		/// <summary>
		/// Opens a file for writing, waiting up to the engine's timeout while another writer holds it.
		/// </summary>
		public static int Lock(string path, FileMode mode, out FileStream stream)
		{
			stream = null;
			DateTime giveUp = DateTime.UtcNow + new TimeSpan(EngineFunctions.GetTimeoutTicks());
			while (true)
			{
				try
				{
					stream = new FileStream(path, mode, FileAccess.ReadWrite, FileShare.Read);
					return HResults.S_OK;
				}
				catch (FileNotFoundException)
				{
					return HResults.E_FILENOTFOUND;
				}
				catch (DirectoryNotFoundException)
				{
					return HResults.E_FILENOTFOUND;
				}
				catch (UnauthorizedAccessException)
				{
					return HResults.E_READONLYFILE;
				}
				catch (IOException)
				{
					// Held by another writer.
					if (DateTime.UtcNow >= giveUp)
					{
						return HResults.E_LOCKTIMEOUT;
					}
					Thread.Sleep(50);
				}
			}
		}

		/// <summary>
		/// Makes the session writable; the file is saved when the session closes.
		/// </summary>
		public int OpenForWriting()
		{
			if (m_lock != null)
			{
				return HResults.S_OK;
			}
			if (Path == null)
			{
				return HResults.E_INVALIDOPERATION;
			}
			return Lock(Path, FileMode.Open, out m_lock);
		}

		public void TakeLock(FileStream stream)
		{
			m_lock = stream;
			m_dirty = true;
		}

		public int Close()
		{
			int hr = HResults.S_OK;
			if (m_lock != null)
			{
				try
				{
					if (m_dirty)
					{
						m_lock.SetLength(0);
						m_lock.Position = 0;
						lock (Document)
						{
							Document.Write(m_lock);
						}
					}
				}
				catch (IOException)
				{
					hr = HResults.E_WRITEERROR;
				}
				finally
				{
					m_lock.Dispose();
					m_lock = null;
					m_dirty = false;
				}
			}
			return hr;
		}

		/// <summary>
		/// Runs a change on the document; only a writable session takes changes.
		/// </summary>
		public int Change(Func<PdsDocument, int> change)
		{
			if (m_lock == null)
			{
				return HResults.E_READONLYFILE;
			}
			int hr;
			lock (Document)
			{
				hr = change(Document);
			}
			if (hr >= 0)
			{
				m_dirty = true;
			}
			return hr;
		}

		/// <summary>
		/// Puts live data into the document.
		/// </summary>
		public void Apply(Action<PdsDocument> change)
		{
			lock (Document)
			{
				change(Document);
			}
		}

		public T Read<T>(Func<PdsDocument, T> read)
		{
			lock (Document)
			{
				return read(Document);
			}
		}

		#region Markers
		/// <summary>
		/// Split markers are the split marker events; the split code is in their data. The time
		/// offset is the time since the marker before (the first: since the first sample).
		/// </summary>
		public InternalSplitMarker[] GetSplitMarkers()
		{
			lock (Document)
			{
				long previous = FirstSampleTime();
				List<InternalSplitMarker> markers = new List<InternalSplitMarker>();
				foreach (PdsEventRecord record in MarkerEvents(NativeMethods.SplitMarkerText))
				{
					InternalSplitMarker marker = new InternalSplitMarker();
					marker.Id = markers.Count;
					marker.Time = record.Time;
					marker.TimeOffset = record.Time - previous;
					marker.SplitCode = ReadField(record.Information, NativeMethods.SplitMarkerSplitCodeOffset, NativeMethods.SplitMarkerSplitCodeSize) is long code ? (byte)code : (byte)0;
					markers.Add(marker);
					previous = record.Time;
				}
				return markers.ToArray();
			}
		}

		/// <summary>
		/// Region markers are the lap marker events; the lap number is in their data. Laps written
		/// without a lap number are counted on from the lap before and marked as not coming from
		/// a lap beacon.
		/// </summary>
		public InternalRegionMarker[] GetRegionMarkers()
		{
			lock (Document)
			{
				long previous = FirstSampleTime();
				List<InternalRegionMarker> markers = new List<InternalRegionMarker>();
				int lastLap = 0;
				foreach (PdsEventRecord record in MarkerEvents(NativeMethods.LapMarkerText))
				{
					InternalRegionMarker marker = new InternalRegionMarker();
					marker.Id = markers.Count;
					marker.Time = record.Time;
					marker.TimeOffset = record.Time - previous;
					object lap = ReadField(record.Information, NativeMethods.LapMarkerLapNumberOffset, NativeMethods.LapMarkerLapNumberSize);
					marker.LapNumber = lap is long number ? (int)number : lastLap + 1;
					marker.FromRealLapBeacon = lap is long ? (byte)1 : (byte)0;
					markers.Add(marker);
					lastLap = marker.LapNumber;
					previous = record.Time;
				}
				return markers.ToArray();
			}
		}

		private IEnumerable<PdsEventRecord> MarkerEvents(string name)
		{
			return Document.Events.Where(e => e.Name == name).OrderBy(e => e.Time);
		}

		private long FirstSampleTime()
		{
			IEnumerable<long> firsts = Document.Channels.Where(c => c.Times.Count > 0).Select(c => c.Times[0]);
			return firsts.Any() ? firsts.Min() : 0;
		}

		private static object ReadField(byte[] data, int offset, int size)
		{
			if (data == null || data.Length < offset + size)
			{
				return null;
			}
			long value = 0;
			for (int i = size - 1; i >= 0; i--)
			{
				value = (value << 8) | data[offset + i];
			}
			return value;
		}
		#endregion
	}
}

// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the engine
// objects that open, read, change, define and write data files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DataAccessEngine;

/// <summary>
/// Opens a data file for reading; the file can then be changed through its modify interface.
/// </summary>
public unsafe struct CInternalPdsFileReader
{
	private IntPtr m_self;

	private sealed class Engine
	{
		public InternalPdsReaderInterfaces* Interfaces;
	}

	private Engine Self { get { return (Engine)GCHandle.FromIntPtr(m_self).Target; } }

	public static CInternalPdsFileReader* Create()
	{
		return NativeHandle.Alloc<CInternalPdsFileReader>(new Engine());
	}

	public static void Delete(CInternalPdsFileReader* pReader)
	{
		if (pReader != null)
		{
			pReader->Close();
			NativeHandle.Free(pReader);
		}
	}

	public int Open(string path, out InternalPdsReaderInterfaces* pInterfaces)
	{
		pInterfaces = null;
		Close();
		PdsDocument document;
		int hr = PdsSession.Load(path, out document);
		if (hr < 0)
		{
			return hr;
		}
		Self.Interfaces = InternalPdsReaderInterfaces.Create(new PdsSession(document, path, false));
		pInterfaces = Self.Interfaces;
		return HResults.S_OK;
	}

	/// <summary>
	/// Saves what was changed and releases the file; the interfaces handed out are gone after this.
	/// </summary>
	public int Close()
	{
		int hr = HResults.S_OK;
		if (Self.Interfaces != null)
		{
			hr = Self.Interfaces->Session.Close();
			InternalPdsReaderInterfaces.Delete(Self.Interfaces);
			Self.Interfaces = null;
		}
		return hr;
	}
}

/// <summary>
/// The reader and modify interfaces of one open file or live connection.
/// </summary>
public unsafe struct InternalPdsReaderInterfaces
{
	private IntPtr m_self;

	private sealed class Engine
	{
		public PdsSession Session;
		public CInternalPdsReader* Reader;
		public CInternalPdsModify* Modify;
	}

	private Engine Self { get { return (Engine)GCHandle.FromIntPtr(m_self).Target; } }

	internal PdsSession Session { get { return Self.Session; } }

	public static InternalPdsReaderInterfaces* Create(PdsSession session)
	{
		Engine engine = new Engine();
		engine.Session = session;
		engine.Reader = NativeHandle.Alloc<CInternalPdsReader>(session);
		return NativeHandle.Alloc<InternalPdsReaderInterfaces>(engine);
	}

	public static void Delete(InternalPdsReaderInterfaces* pInterfaces)
	{
		if (pInterfaces != null)
		{
			NativeHandle.Free(pInterfaces->Self.Reader);
			NativeHandle.Free(pInterfaces->Self.Modify);
			NativeHandle.Free(pInterfaces);
		}
	}

	public CInternalPdsReader* GetReader()
	{
		return Self.Reader;
	}

	/// <summary>
	/// Opens the file for writing on first use; fails while another writer holds the file or when
	/// it is read only.
	/// </summary>
	public int GetModify(out CInternalPdsModify* pModify)
	{
		pModify = null;
		if (Self.Modify == null)
		{
			int hr = Self.Session.OpenForWriting();
			if (hr < 0)
			{
				return hr;
			}
			Self.Modify = NativeHandle.Alloc<CInternalPdsModify>(Self.Session);
		}
		pModify = Self.Modify;
		return HResults.S_OK;
	}
}

/// <summary>
/// Reads one open file or live connection.
/// </summary>
public unsafe struct CInternalPdsReader
{
	private IntPtr m_self;

	private PdsSession Session { get { return (PdsSession)GCHandle.FromIntPtr(m_self).Target; } }

	public bool IsRealTime()
	{
		return Session.RealTime;
	}

	/// <summary>
	/// The reader follows the modify interface of the same file: both work on one document, so
	/// changes show in the next read.
	/// </summary>
	public int SetModify(CInternalPdsModify* pModify)
	{
		return pModify == null || pModify->Session == Session ? HResults.S_OK : HResults.E_INVALIDOPERATION;
	}

	public int GetProperties(out Dictionary<string, string> properties)
	{
		properties = Session.Read(d => new Dictionary<string, string>(d.Properties));
		return HResults.S_OK;
	}

	public int GetGroups(out string[] groups)
	{
		groups = Session.Read(d => d.Groups.ToArray());
		return HResults.S_OK;
	}

	/// <summary>
	/// The channel definitions, without their samples.
	/// </summary>
	public int GetChannels(out PdsChannel[] channels)
	{
		channels = Session.Read(d => d.Channels.Select(c => c.CloneDefinition()).ToArray());
		return HResults.S_OK;
	}

	/// <summary>
	/// The samples of a channel; a normalized channel's raw values come back scaled by its gain
	/// and offset.
	/// </summary>
	public int GetChannelData(string name, out long[] times, out double[] values)
	{
		times = null;
		values = null;
		long[] t = null;
		double[] v = null;
		int hr = Session.Read(d =>
		{
			PdsChannel channel = d.FindChannel(name);
			if (channel == null)
			{
				return HResults.E_CHANNELNOTFOUND;
			}
			t = channel.Times.ToArray();
			v = channel.Kind == ChannelKind.Normalized ? channel.Values.Select(x => x * channel.Gain + channel.Offset).ToArray() : channel.Values.ToArray();
			return HResults.S_OK;
		});
		times = t;
		values = v;
		return hr;
	}

	/// <summary>
	/// The events of one name in time order, or all events for a null name.
	/// </summary>
	public int GetEvents(string name, out PdsEventRecord[] events)
	{
		events = Session.Read(d => d.Events.Where(e => name == null || e.Name == name).OrderBy(e => e.Time).ToArray());
		return HResults.S_OK;
	}

	public int GetBlobs(out PdsBlob[] blobs)
	{
		blobs = Session.Read(d => d.Blobs.ToArray());
		return HResults.S_OK;
	}

	public int GetConstants(out PdsConstant[] constants)
	{
		constants = Session.Read(d => d.Constants.Select(c => new PdsConstant { Name = c.Name, Value = c.Value, Unit = c.Unit }).ToArray());
		return HResults.S_OK;
	}

	public int GetSplitMarkers(out InternalSplitMarker[] markers)
	{
		markers = Session.GetSplitMarkers();
		return HResults.S_OK;
	}

	public int GetRegionMarkers(out InternalRegionMarker[] markers)
	{
		markers = Session.GetRegionMarkers();
		return HResults.S_OK;
	}
}

/// <summary>
/// Changes one open file; the changes are saved when the file closes.
/// </summary>
public unsafe struct CInternalPdsModify
{
	private IntPtr m_self;

	internal PdsSession Session { get { return (PdsSession)GCHandle.FromIntPtr(m_self).Target; } }

	public int AddChannel(PdsChannel channel)
	{
		return Session.Change(d => d.AddChannel(channel));
	}

	public int AddChannelData(string name, tagInternalDataType type, long[] times, double[] values)
	{
		return Session.Change(d => d.AddChannelData(name, type, times, values));
	}

	/// <summary>
	/// A split marker is a split marker event carrying its split code.
	/// </summary>
	public int AddSplitMarker(long time, byte splitCode)
	{
		byte[] information = new byte[NativeMethods.SplitMarkerSplitCodeOffset + NativeMethods.SplitMarkerSplitCodeSize];
		information[NativeMethods.SplitMarkerSplitCodeOffset] = splitCode;
		return Session.Change(d =>
		{
			d.Events.Add(new PdsEventRecord { Name = NativeMethods.SplitMarkerText, Time = time, Information = information });
			return HResults.S_OK;
		});
	}

	public int SetConstant(string name, double value, string unit)
	{
		return Session.Change(d =>
		{
			d.SetConstant(name, value, unit);
			return HResults.S_OK;
		});
	}
}

/// <summary>
/// Collects channel, group and blob definitions (and, for a live setup, outing properties) and
/// creates or reopens data files with them.
/// </summary>
public unsafe struct CInternalDAECreator
{
	private IntPtr m_self;

	internal PdsDocument Definitions { get { return (PdsDocument)GCHandle.FromIntPtr(m_self).Target; } }

	public static CInternalDAECreator* Create()
	{
		PdsDocument definitions = new PdsDocument();
		definitions.Groups.Add(NativeMethods.QualefenGroupName);
		return NativeHandle.Alloc<CInternalDAECreator>(definitions);
	}

	public static void Delete(CInternalDAECreator* pCreator)
	{
		NativeHandle.Free(pCreator);
	}

	public int AddGroup(string name)
	{
		lock (Definitions)
		{
			if (Definitions.Groups.Contains(name))
			{
				return HResults.E_ITEMALREADYEXISTS;
			}
			if (Definitions.Groups.Count > NativeMethods.GetMaxCustomGroups())
			{
				return HResults.E_INVALIDOPERATION;
			}
			Definitions.Groups.Add(name);
			return HResults.S_OK;
		}
	}

	public int AddChannel(PdsChannel channel)
	{
		lock (Definitions)
		{
			return Definitions.AddChannel(channel);
		}
	}

	public int AddBlob(string name, Guid type, byte[] data)
	{
		lock (Definitions)
		{
			Definitions.SetBlob(name, type, data);
			return HResults.S_OK;
		}
	}

	public int SetProperties(Dictionary<string, string> properties, bool isLittleEndian)
	{
		lock (Definitions)
		{
			Definitions.Properties.Clear();
			foreach (KeyValuePair<string, string> property in properties)
			{
				Definitions.Properties[property.Key] = property.Value;
			}
			Definitions.IsLittleEndian = isLittleEndian;
			return HResults.S_OK;
		}
	}

	/// <summary>
	/// Creates (or overwrites) a file holding the defined groups, channels and blobs.
	/// </summary>
	public int CreatePdsFile(string path, bool isLittleEndian, out CInternalPdsFileWriter* pWriter)
	{
		pWriter = null;
		FileStream stream;
		int hr = PdsSession.Lock(path, FileMode.Create, out stream);
		if (hr < 0)
		{
			return hr;
		}
		PdsDocument document = new PdsDocument();
		document.IsLittleEndian = isLittleEndian;
		MergeDefinitions(document);
		PdsSession session = new PdsSession(document, path, false);
		session.TakeLock(stream);
		pWriter = NativeHandle.Alloc<CInternalPdsFileWriter>(session);
		return HResults.S_OK;
	}

	/// <summary>
	/// Reopens a file for adding data; defined groups and channels it lacks are added to it. A
	/// byte order given replaces the file's.
	/// </summary>
	public int OpenExistingPdsFile(string path, bool? isLittleEndian, out CInternalPdsFileWriter* pWriter)
	{
		pWriter = null;
		FileStream stream;
		int hr = PdsSession.Lock(path, FileMode.Open, out stream);
		if (hr < 0)
		{
			return hr;
		}
		PdsDocument document;
		hr = PdsDocument.Read(stream, out document);
		if (hr < 0)
		{
			stream.Dispose();
			return hr;
		}
		if (isLittleEndian.HasValue)
		{
			document.IsLittleEndian = isLittleEndian.Value;
		}
		MergeDefinitions(document);
		PdsSession session = new PdsSession(document, path, false);
		session.TakeLock(stream);
		pWriter = NativeHandle.Alloc<CInternalPdsFileWriter>(session);
		return HResults.S_OK;
	}

	public int GetOutingInformation(string path, out Dictionary<string, string> properties)
	{
		properties = null;
		PdsDocument document;
		int hr = PdsSession.Load(path, out document);
		if (hr >= 0)
		{
			properties = document.Properties;
		}
		return hr;
	}

	private void MergeDefinitions(PdsDocument document)
	{
		lock (Definitions)
		{
			foreach (string group in Definitions.Groups.Where(g => !document.Groups.Contains(g)))
			{
				document.Groups.Add(group);
			}
			foreach (PdsChannel channel in Definitions.Channels.Where(c => document.FindChannel(c.Name) == null))
			{
				document.Channels.Add(channel.CloneDefinition());
			}
			foreach (PdsBlob blob in Definitions.Blobs)
			{
				document.SetBlob(blob.Name, blob.Type, blob.Data);
			}
		}
	}
}

/// <summary>
/// Writes to a file created or reopened by a creator; the file is saved and released on delete.
/// </summary>
public unsafe struct CInternalPdsFileWriter
{
	private IntPtr m_self;

	private PdsSession Session { get { return (PdsSession)GCHandle.FromIntPtr(m_self).Target; } }

	public static int Delete(CInternalPdsFileWriter* pWriter)
	{
		if (pWriter == null)
		{
			return HResults.S_OK;
		}
		int hr = pWriter->Session.Close();
		NativeHandle.Free(pWriter);
		return hr;
	}

	public int SetProperties(Dictionary<string, string> properties)
	{
		return Session.Change(d =>
		{
			d.Properties.Clear();
			foreach (KeyValuePair<string, string> property in properties)
			{
				d.Properties[property.Key] = property.Value;
			}
			return HResults.S_OK;
		});
	}

	public int AddChannelData(string name, tagInternalDataType type, long[] times, double[] values)
	{
		return Session.Change(d => d.AddChannelData(name, type, times, values));
	}

	public int AddEvent(PdsEventRecord record)
	{
		return Session.Change(d =>
		{
			d.Events.Add(record);
			return HResults.S_OK;
		});
	}

	public int AddBlob(string name, Guid type, byte[] data)
	{
		return Session.Change(d =>
		{
			d.SetBlob(name, type, data);
			return HResults.S_OK;
		});
	}
}

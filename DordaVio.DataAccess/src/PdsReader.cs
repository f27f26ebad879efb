/*
 * Caches groups, channels, events, blobs and constants by name, each behind its own loaded flag.
 * Each public getter calls a Check method that runs the matching Load method only while that flag
 * is false, and it throws when the returned HRESULT is negative. The getters return the live Keys
 * or Values views, or the list itself, not copies. Event names are reloaded on every query while
 * the cached outing is real-time. Outing information is also loaded lazily, and UpdateProperties
 * raises OutingInformationChanged only when nothing was cached before the call. The object must be
 * created on an STA thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;

namespace DordaVio.DataAccess
{
	[SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	internal partial class PdsReader : IPdsReader, IDisposable
	{
		/// <summary>
		/// UpdateProperties raises this only when no outing information was cached at the start of
		/// that call.
		/// </summary>
		public virtual event EventHandler OutingInformationChanged;

		#region Fields
		private unsafe InternalPdsReaderInterfaces* m_pdsInterfaces;
		private unsafe CInternalPdsReader* m_pdsReader;
		private bool m_groupsLoaded;
		private List<String> m_groups;
		private bool m_channelInfoLoaded;
		private Dictionary<String, ChannelInfo> m_channelNameToInfo;
		private bool m_eventInfoLoaded;
		private Dictionary<String, EventInfo> m_eventNameToInfo;
		private bool m_blobInfoLoaded;
		private Dictionary<String, BlobInfo> m_blobNameToInfo;
		private bool m_constantInfoLoaded;
		private Dictionary<String, Constant> m_constantNameToInfo;
		private OutingInformation m_outingInformation;
		#endregion

		#region Constructors
		public unsafe PdsReader()
		{
			m_pdsInterfaces = null;
			m_pdsReader = null;
			m_groupsLoaded = false;
			m_channelInfoLoaded = false;
			m_eventInfoLoaded = false;
			m_blobInfoLoaded = false;
			m_constantInfoLoaded = false;

			// The flags and pointers are set before this check, but the dictionaries are not
			// created until it passes.
			if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			{
				throw new DataAccessException("PdsReader must be created on a thread with apartment state set to STA");
			}

			m_groups = new List<String>();
			m_channelNameToInfo = new Dictionary<String, ChannelInfo>();
			m_eventNameToInfo = new Dictionary<String, EventInfo>();
			m_blobNameToInfo = new Dictionary<String, BlobInfo>();
			m_constantNameToInfo = new Dictionary<String, Constant>();
		}
		#endregion

		#region Public methods
		public virtual ICollection<String> GetAllGroupNames()
		{
			int hr;
			hr = this.CheckGroups();
			// A negative HRESULT means failure; Check returns 0 without loading once the data is
			// cached.
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			// The list is returned itself, so callers share it with the cache.
			return m_groups;
		}

		public virtual ICollection<String> GetAllChannelNames()
		{
			int hr;
			hr = this.CheckChannelNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			// Keys is a live view, so a later ClearCachedIds or reload shows through a collection
			// that was returned earlier.
			return m_channelNameToInfo.Keys;
		}

		public virtual ICollection<ChannelInfo> GetAllChannelDescriptions()
		{
			int hr;
			hr = this.CheckChannelNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_channelNameToInfo.Values;
		}

		public virtual ICollection<String> GetAllEventNames()
		{
			int hr;
			hr = this.CheckEventNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_eventNameToInfo.Keys;
		}

		public virtual ICollection<EventInfo> GetAllEventDescriptions()
		{
			int hr;
			hr = this.CheckEventNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_eventNameToInfo.Values;
		}
		
		public virtual ICollection<String> GetAllBlobNames()
		{
			int hr;
			hr = this.CheckBlobNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_blobNameToInfo.Keys;
		}

		public virtual ICollection<String> GetAllConstantNames()
		{
			int hr;
			hr = CheckConstantNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_constantNameToInfo.Keys;
		}

		public virtual Constant GetConstant(String constantName)
		{
			Constant pConstantInfo;
			int hr;

			// A null or empty name is rejected, but a whitespace-only name goes on to the lookup.
			if (string.IsNullOrEmpty(constantName))
			{
				throw new ArgumentNullException("name");
			}

			pConstantInfo = null;

			hr = this.CheckConstantNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			// An unknown name yields null, because TryGetValue sets the out value to default when
			// the key is missing.
			this.m_constantNameToInfo.TryGetValue(constantName, out pConstantInfo);
			return pConstantInfo;
		}

		public virtual OutingInformation OutingInformation
		{
			get
			{
				// The lazy load passes false; if it leaves the field null, the property returns
				// null.
				if (m_outingInformation == null)
				{
					LoadOutingInformation(false);
				}

				return m_outingInformation;
			}
		}
		#endregion

		#region Internal methods
		internal void LoadOutingInformation()
		{
			// This passes true, while the lazy paths in this class pass false.
			LoadOutingInformation(true);
		}

		internal void UpdateProperties(Dictionary<String, String> properties)
		{
			bool sendEvents;

			// This is captured before loading. For example, the first call on an empty cache
			// loads, updates and raises the event, while a second call only updates.
			sendEvents = (m_outingInformation == null);
			if (m_outingInformation == null)
			{
				LoadOutingInformation(false);
			}

			if (m_outingInformation == null)
			{
				// If loading found nothing, a fresh object is created so that the properties still
				// have somewhere to go.
				m_outingInformation = new OutingInformation();
			}

			m_outingInformation.UpdateProperties(properties);

			if (sendEvents)
			{
				OnOutingInformationChanged(this, EventArgs.Empty);
			}
		}

		internal void ClearCachedIds()
		{
			// Groups are not reset here, so m_groupsLoaded and m_groups keep their state.
			m_channelInfoLoaded = false;
			this.m_channelNameToInfo.Clear();
			m_eventInfoLoaded = false;
			this.m_eventNameToInfo.Clear();
			m_blobInfoLoaded = false;
			this.m_blobNameToInfo.Clear();
			m_constantInfoLoaded = false;
			this.m_constantNameToInfo.Clear();
			m_outingInformation = null;
		}

		internal static long GetTimeoutTicks()
		{
			return EngineFunctions.GetTimeoutTicks();
		}
		#endregion

		#region Private methods
		private int CheckGroups()
		{
			if (!m_groupsLoaded)
			{
				return LoadGroups();
			}

			return 0;
		}

		private int CheckChannelNameMapping()
		{
			if (!m_channelInfoLoaded)
			{
				return LoadChannelDescriptions();
			}

			return 0;
		}

		private int CheckEventNameMapping()
		{
			int hr = 0;
			// With no cached outing, the object is treated as not real-time. Its event names then
			// load once, and this check does not load outing information.
			if ((m_outingInformation != null) && m_outingInformation.RealTime)
			{
				hr = LoadEventNames();
			}
			else if (!m_eventInfoLoaded)
			{
				hr = LoadEventNames();
			}

			return hr;
		}

		private int CheckBlobNameMapping()
		{
			if (!m_blobInfoLoaded)
			{
				return LoadBlobDescriptions();
			}

			return 0;
		}

		private int CheckConstantNameMapping()
		{
			if (!m_constantInfoLoaded)
			{
				return LoadConstants();
			}

			return 0;
		}

		protected virtual void OnOutingInformationChanged(Object sender, EventArgs e)
		{
			// Copying the handler to a local first means one removed after the null check is still
			// not null when it is invoked.
			EventHandler eventHandler = OutingInformationChanged;
			if (eventHandler != null)
			{
				eventHandler(sender, e);
			}
		}
		#endregion

		#region IDisposable implementation

		private void DisposeManaged()
		{
			this.ReleaseCommon();
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.DisposeManaged();
			}
			else
			{
				this.ReleaseCommon();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}

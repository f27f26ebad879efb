using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessEngine;

namespace DordaVio.DataAccess
{
	internal partial class PdsReader
	{
		#region Reading data
		public virtual ICollection<BlobInfo> GetAllBlobDescriptions()
		{
			int hr = this.CheckBlobNameMapping();
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}

			return m_blobNameToInfo.Values;
		}

		public virtual PdsOutingInformation GetOutingInformation()
		{
			OutingInformation outingInformation = this.OutingInformation;
			return outingInformation == null ? null : outingInformation.ToPdsOutingInformation();
		}

		public virtual unsafe double[] GetChannelData(String channelName, out long[] times)
		{
			if (String.IsNullOrEmpty(channelName))
			{
				throw new ArgumentNullException("channelName");
			}
			double[] values = null;
			times = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetChannelData(channelName, out times, out values);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
			return values;
		}

		public virtual unsafe IList<PdsEvent> GetEvents(String eventName)
		{
			if (String.IsNullOrEmpty(eventName))
			{
				throw new ArgumentNullException("eventName");
			}
			PdsEventRecord[] records = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetEvents(eventName, out records);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
			return records.Select(r => new PdsEvent(r)).ToList();
		}

		public virtual unsafe byte[] GetBlobData(String blobName)
		{
			PdsBlob[] blobs = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetBlobs(out blobs);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
			PdsBlob blob = blobs.FirstOrDefault(b => b.Name == blobName);
			return blob == null ? null : (byte[])blob.Data.Clone();
		}

		public virtual unsafe IList<SplitMarker> GetSplitMarkers()
		{
			InternalSplitMarker[] markers = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetSplitMarkers(out markers);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
			List<SplitMarker> result = new List<SplitMarker>();
			fixed (InternalSplitMarker* pMarkers = markers)
			{
				for (int i = 0; i < markers.Length; i++)
				{
					result.Add(new SplitMarker(pMarkers + i));
				}
			}
			return result;
		}

		public virtual unsafe IList<RegionMarker> GetRegionMarkers()
		{
			InternalRegionMarker[] markers = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetRegionMarkers(out markers);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
			List<RegionMarker> result = new List<RegionMarker>();
			fixed (InternalRegionMarker* pMarkers = markers)
			{
				for (int i = 0; i < markers.Length; i++)
				{
					result.Add(new RegionMarker(pMarkers + i));
				}
			}
			return result;
		}
		#endregion

		#region Native interfaces and caches
		/// <summary>
		/// Points the reader at a file's (or a live connection's) interfaces; null detaches it.
		/// Every cache is emptied.
		/// </summary>
		internal unsafe void SetInterfaces(InternalPdsReaderInterfaces* pInterfaces)
		{
			m_pdsInterfaces = pInterfaces;
			m_pdsReader = pInterfaces == null ? null : pInterfaces->GetReader();
			m_groupsLoaded = false;
			m_groups.Clear();
			ClearCachedIds();
		}

		internal unsafe void SetModify(CInternalPdsModify* pModify)
		{
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->SetModify(pModify);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}

		/// <summary>
		/// Loads the outing information; none is loaded when the data holds no properties.
		/// </summary>
		internal unsafe void LoadOutingInformation(bool sendEvents)
		{
			Dictionary<String, String> properties;
			if (m_pdsReader == null || m_pdsReader->GetProperties(out properties) < 0)
			{
				return;
			}
			m_outingInformation = properties.Count == 0 ? null : new OutingInformation(properties, m_pdsReader->IsRealTime());
			if (sendEvents)
			{
				OnOutingInformationChanged(this, EventArgs.Empty);
			}
		}

		private unsafe int LoadGroups()
		{
			string[] groups = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetGroups(out groups);
			if (hr >= 0)
			{
				m_groups.Clear();
				m_groups.AddRange(groups);
				m_groupsLoaded = true;
			}
			return hr;
		}

		internal unsafe int LoadChannelDescriptions()
		{
			PdsChannel[] channels = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetChannels(out channels);
			if (hr >= 0)
			{
				m_channelNameToInfo.Clear();
				foreach (PdsChannel channel in channels)
				{
					m_channelNameToInfo[channel.Name] = new ChannelInfo(channel);
				}
				m_channelInfoLoaded = true;
			}
			return hr;
		}

		internal unsafe int LoadEventNames()
		{
			PdsEventRecord[] records = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetEvents(null, out records);
			if (hr >= 0)
			{
				m_eventNameToInfo.Clear();
				foreach (IGrouping<string, PdsEventRecord> events in records.GroupBy(r => r.Name))
				{
					m_eventNameToInfo[events.Key] = new EventInfo(events.Key, events.Count());
				}
				m_eventInfoLoaded = true;
			}
			return hr;
		}

		internal unsafe int LoadBlobDescriptions()
		{
			PdsBlob[] blobs = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetBlobs(out blobs);
			if (hr >= 0)
			{
				m_blobNameToInfo.Clear();
				foreach (PdsBlob blob in blobs)
				{
					m_blobNameToInfo[blob.Name] = new BlobInfo(blob);
				}
				m_blobInfoLoaded = true;
			}
			return hr;
		}

		internal unsafe int LoadConstants()
		{
			PdsConstant[] constants = null;
			int hr = m_pdsReader == null ? ErrorHandler.E_FILENOTFOUND : m_pdsReader->GetConstants(out constants);
			if (hr >= 0)
			{
				m_constantNameToInfo.Clear();
				foreach (PdsConstant constant in constants)
				{
					m_constantNameToInfo[constant.Name] = new Constant(constant);
				}
				m_constantInfoLoaded = true;
			}
			return hr;
		}

		private unsafe void ReleaseCommon()
		{
			SetInterfaces(null);
		}
		#endregion
	}
}

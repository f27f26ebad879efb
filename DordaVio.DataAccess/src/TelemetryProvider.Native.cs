using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessEngine;

namespace DordaVio.DataAccess
{
	public sealed unsafe partial class TelemetryProvider
	{
		/// <summary>
		/// Made by <see cref="TelemetryServer.AddProvider(string, IDictionary{string, string}, int)"/>.
		/// </summary>
		internal TelemetryProvider(CRTTelemetryServer* pServer, string name, IDictionary<string, string> properties, int priority)
		{
			m_name = name;
			m_channelIds = new Dictionary<string, UInt16>();
			m_requestedChannels = new Dictionary<Int64, object>();
			m_requestChannels = new DelegateThunk(new RequestChannelsCallbackDelegate(OnRequestChannels));
			m_revokeChannels = new DelegateThunk(new RevokeChannelsCallbackDelegate(OnRevokeChannels));
			m_pProvider = pServer->AddProvider(name, properties, priority, m_requestChannels.GetFunctionPointer(), m_revokeChannels.GetFunctionPointer());
		}

		/// <summary>
		/// Publishes a setup to the clients. Its channels get new ids (see <see cref="ChannelIds"/>);
		/// the requests made for the previous setup are revoked.
		/// </summary>
		public void Configure(TelemetrySetup setup)
		{
			if (setup == null)
			{
				throw new ArgumentNullException("setup");
			}
			string[] names;
			ushort[] ids;
			Check(Provider->Configure(setup.GetNativeCreator(), out names, out ids));
			m_setup = setup;
			m_channelIds.Clear();
			for (int i = 0; i < names.Length; i++)
			{
				m_channelIds[names[i]] = ids[i];
			}
			EventHandler channelIdsChanged = ChannelIdsChanged;
			if (channelIdsChanged != null)
			{
				channelIdsChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Sends one sample; nothing is sent while there is no setup.
		/// </summary>
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, double data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, float data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, Int32 data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, UInt32 data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, Int16 data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, UInt16 data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, SByte data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }
		public void AddChannelData(UInt16 id, Int64 time, Int64 interval, bool continuous, Byte data) { AddChannelDataInternal(id, time, interval, continuous, new[] { data }); }

		public void AddEvent(string name, long time, string message, string source, int priority, byte[] information, IEnumerable<string> groups)
		{
			if (!CanAddEvent(name))
			{
				return;
			}
			Check(Provider->AddEvent(new PdsEventRecord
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

		/// <summary>
		/// Tells the clients the provider is alive when it has nothing else to send.
		/// </summary>
		public void Ping()
		{
			Check(Provider->Ping());
		}

		/// <summary>
		/// Changes outing properties (by name) and sends them to the clients.
		/// </summary>
		public void UpdateProperties(IDictionary<string, string> properties)
		{
			if (properties == null)
			{
				throw new ArgumentNullException("properties");
			}
			Check(Provider->UpdateProperties(properties));
		}

		private void AddChannelDataInternal<T>(UInt16 id, Int64 startTime, Int64 interval, bool continuous, T[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (!CanAddChannelData(id))
			{
				return;
			}
			Check(Provider->AddChannelData(id, InternalDataTypes.Of<T>(), startTime, interval, continuous, InternalDataTypes.ToDoubles(data)));
		}

		private void OnRequestChannels(long* pnIds, int nCount)
		{
			List<long> added = new List<long>();
			for (int i = 0; i < nCount; i++)
			{
				m_requestedChannels[pnIds[i]] = null;
				added.Add(pnIds[i]);
			}
			RaiseRequestedChannelsChanged(new RequestedChannelsChangedEventArgs(added, null));
		}

		private void OnRevokeChannels(long* pnIds, int nCount)
		{
			List<long> removed = new List<long>();
			for (int i = 0; i < nCount; i++)
			{
				m_requestedChannels.Remove(pnIds[i]);
				removed.Add(pnIds[i]);
			}
			RaiseRequestedChannelsChanged(new RequestedChannelsChangedEventArgs(null, removed));
		}

		private void RaiseRequestedChannelsChanged(RequestedChannelsChangedEventArgs e)
		{
			EventHandler<RequestedChannelsChangedEventArgs> requestedChannelsChanged = RequestedChannelsChanged;
			if (requestedChannelsChanged != null)
			{
				requestedChannelsChanged(this, e);
			}
		}

		private CRTTelemetryProvider* Provider
		{
			get
			{
				if (m_pProvider == null)
				{
					throw new ObjectDisposedException("TelemetryProvider");
				}
				return m_pProvider;
			}
		}

		private static void Check(int hr)
		{
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}
	}

	/// <summary>
	/// Tells which channel ids the clients started or stopped asking for.
	/// </summary>
	public sealed class RequestedChannelsChangedEventArgs : EventArgs
	{
		public RequestedChannelsChangedEventArgs(IEnumerable<long> addedIds, IEnumerable<long> removedIds)
		{
			AddedIds = addedIds;
			RemovedIds = removedIds;
		}

		/// <summary>The ids newly asked for, or null.</summary>
		public IEnumerable<long> AddedIds { get; private set; }

		/// <summary>The ids no longer asked for, or null.</summary>
		public IEnumerable<long> RemovedIds { get; private set; }
	}
}

// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the telemetry
// server, which accepts live readers on TCP and publishes its providers' setups and data to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using DataAccessEngine;

/// <summary>
/// What the server tells its owner about a client: the id first, then where it connects from and
/// what it said about itself.
/// </summary>
public unsafe struct RTTelemetryConnectionInformation
{
	public int ConnectionId;
	public char* Address;
	public char* PeerInformation;
}

public unsafe struct CRTTelemetryServer
{
	private IntPtr m_self;

	internal TelemetryServerEngine Engine { get { return (TelemetryServerEngine)GCHandle.FromIntPtr(m_self).Target; } }

	public CRTTelemetryProvider* AddProvider(string name, IDictionary<string, string> properties, int priority, IntPtr requestChannels, IntPtr revokeChannels)
	{
		ProviderEngine provider = new ProviderEngine(Engine, name, properties, priority, requestChannels, revokeChannels);
		Engine.AddProvider(provider);
		return NativeHandle.Alloc<CRTTelemetryProvider>(provider);
	}

	public void Stop()
	{
		Engine.Stop();
	}
}

public unsafe struct CRTTelemetryProvider
{
	private IntPtr m_self;

	internal ProviderEngine Engine { get { return (ProviderEngine)GCHandle.FromIntPtr(m_self).Target; } }

	/// <summary>
	/// Publishes a setup; its channels get the ids 0, 1, 2, ... in order. Requests made for the
	/// previous setup are revoked.
	/// </summary>
	public int Configure(CInternalDAECreator* pSetup, out string[] names, out ushort[] ids)
	{
		PdsDocument definitions;
		lock (pSetup->Definitions)
		{
			MemoryStream copy = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(copy);
			pSetup->Definitions.WriteDefinitions(writer);
			copy.Position = 0;
			definitions = new PdsDocument();
			definitions.ReadDefinitions(new BinaryReader(copy));
		}
		names = definitions.Channels.Select(c => c.Name).ToArray();
		ids = Enumerable.Range(0, names.Length).Select(i => (ushort)i).ToArray();
		Engine.Configure(definitions);
		return HResults.S_OK;
	}

	public int AddChannelData(ushort id, tagInternalDataType type, long startTime, long interval, bool continuous, double[] values)
	{
		return Engine.AddChannelData(id, type, startTime, interval, continuous, values);
	}

	public int AddEvent(PdsEventRecord record)
	{
		Engine.Publish(TelemetryWire.Event, w => PdsDocument.WriteEvent(w, record), null);
		return HResults.S_OK;
	}

	public int UpdateProperties(IDictionary<string, string> properties)
	{
		Engine.UpdateProperties(properties);
		return HResults.S_OK;
	}

	public int Ping()
	{
		Engine.Publish(TelemetryWire.Ping, w => { }, null);
		return HResults.S_OK;
	}
}

namespace DataAccessEngine
{
	/// <summary>
	/// The owner's callbacks are native function pointers: void(bool added as one byte,
	/// connection information*), void(connection information*) and void(wchar_t* text).
	/// </summary>
	internal sealed unsafe class TelemetryServerEngine
	{
		private readonly TcpListener m_listener;
		private readonly delegate* unmanaged[Stdcall]<byte, IntPtr, void> m_clientChange;
		private readonly delegate* unmanaged[Stdcall]<IntPtr, void> m_clientPeerInfo;
		private readonly delegate* unmanaged[Stdcall]<char*, void> m_logEntry;
		private readonly List<ClientConnection> m_clients = new List<ClientConnection>();
		private readonly List<ProviderEngine> m_providers = new List<ProviderEngine>();
		private int m_nextConnectionId = 1;
		private volatile bool m_stopped;

		public TelemetryServerEngine(int port, IntPtr clientChange, IntPtr clientPeerInfo, IntPtr logEntry)
		{
			m_clientChange = (delegate* unmanaged[Stdcall]<byte, IntPtr, void>)clientChange;
			m_clientPeerInfo = (delegate* unmanaged[Stdcall]<IntPtr, void>)clientPeerInfo;
			m_logEntry = (delegate* unmanaged[Stdcall]<char*, void>)logEntry;
			m_listener = new TcpListener(IPAddress.Any, port);
			try
			{
				m_listener.Start();
				new Thread(AcceptClients) { IsBackground = true, Name = "Telemetry server " + port }.Start();
				Log("Listening on port " + port);
			}
			catch (SocketException e)
			{
				m_stopped = true;
				Log("Unable to listen on port " + port + ": " + e.Message);
			}
		}

		public void AddProvider(ProviderEngine provider)
		{
			lock (m_providers)
			{
				m_providers.Add(provider);
			}
		}

		public ClientConnection[] Clients
		{
			get { lock (m_clients) { return m_clients.ToArray(); } }
		}

		/// <summary>
		/// Stops listening and closes every client; returns once the client threads (and so the
		/// callbacks they make) have ended.
		/// </summary>
		public void Stop()
		{
			if (m_stopped)
			{
				return;
			}
			m_stopped = true;
			m_listener.Stop();
			foreach (ClientConnection client in Clients)
			{
				client.Close();
				if (client.Thread != Thread.CurrentThread)
				{
					client.Thread.Join(TimeSpan.FromSeconds(5));
				}
			}
		}

		public void Log(string text)
		{
			fixed (char* p = text)
			{
				m_logEntry(p);
			}
		}

		private void AcceptClients()
		{
			while (!m_stopped)
			{
				TcpClient tcp;
				try
				{
					tcp = m_listener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				ClientConnection client = new ClientConnection(this, tcp, Interlocked.Increment(ref m_nextConnectionId) - 1);
				lock (m_clients)
				{
					m_clients.Add(client);
				}
				m_clientChange(1, client.Information);
				Log(string.Format("Client {0} connected from {1}", client.Id, tcp.Client.RemoteEndPoint));
				client.Thread = new Thread(() => Serve(client)) { IsBackground = true, Name = "Telemetry client " + client.Id };
				client.Thread.Start();
			}
		}

		private void Serve(ClientConnection client)
		{
			try
			{
				BinaryReader message;
				while ((message = TelemetryWire.Receive(client.Stream)) != null)
				{
					byte kind = message.ReadByte();
					if (kind == TelemetryWire.Hello)
					{
						client.Source = PdsDocument.ReadText(message);
						client.SetPeerInformation(PdsDocument.ReadText(message));
						m_clientPeerInfo(client.Information);
						foreach (ProviderEngine provider in Providers.Where(client.Wants))
						{
							provider.SendSetup(client);
						}
					}
					else if (kind == TelemetryWire.Request || kind == TelemetryWire.Revoke)
					{
						string name = message.ReadString();
						long[] ids = TelemetryWire.ReadIds(message);
						ProviderEngine provider = Providers.FirstOrDefault(p => p.Name == name);
						if (provider != null)
						{
							provider.ChangeRequests(client, ids, kind == TelemetryWire.Request);
						}
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			lock (m_clients)
			{
				m_clients.Remove(client);
			}
			foreach (ProviderEngine provider in Providers)
			{
				provider.ChangeRequests(client, client.RequestedIds(provider.Name), false);
			}
			client.Close();
			m_clientChange(0, client.Information);
			Log(string.Format("Client {0} disconnected", client.Id));
			client.FreeInformation();
		}

		private ProviderEngine[] Providers
		{
			get { lock (m_providers) { return m_providers.ToArray(); } }
		}
	}

	internal sealed unsafe class ClientConnection
	{
		private readonly TcpClient m_tcp;
		private readonly Dictionary<string, HashSet<long>> m_requested = new Dictionary<string, HashSet<long>>();

		public ClientConnection(TelemetryServerEngine server, TcpClient tcp, int id)
		{
			m_tcp = tcp;
			Stream = tcp.GetStream();
			Id = id;
			RTTelemetryConnectionInformation* info = (RTTelemetryConnectionInformation*)Marshal.AllocHGlobal(sizeof(RTTelemetryConnectionInformation));
			info->ConnectionId = id;
			info->Address = (char*)Marshal.StringToHGlobalUni(tcp.Client.RemoteEndPoint.ToString());
			info->PeerInformation = null;
			Information = (IntPtr)info;
		}

		public int Id { get; private set; }
		public Thread Thread { get; set; }
		public Stream Stream { get; private set; }
		public IntPtr Information { get; private set; }

		/// <summary>The providers asked for: a comma separated list, or null for all.</summary>
		public string Source { get; set; }

		public bool Wants(ProviderEngine provider)
		{
			return Source == null || Source.Split(',').Select(s => s.Trim()).Contains(provider.Name);
		}

		public void SetPeerInformation(string peerInformation)
		{
			RTTelemetryConnectionInformation* info = (RTTelemetryConnectionInformation*)Information;
			if (info->PeerInformation != null)
			{
				Marshal.FreeHGlobal((IntPtr)info->PeerInformation);
			}
			info->PeerInformation = (char*)Marshal.StringToHGlobalUni(peerInformation ?? string.Empty);
		}

		public void FreeInformation()
		{
			RTTelemetryConnectionInformation* info = (RTTelemetryConnectionInformation*)Information;
			Marshal.FreeHGlobal((IntPtr)info->Address);
			if (info->PeerInformation != null)
			{
				Marshal.FreeHGlobal((IntPtr)info->PeerInformation);
			}
			Marshal.FreeHGlobal(Information);
		}

		public HashSet<long> RequestedIds(string provider)
		{
			lock (m_requested)
			{
				HashSet<long> ids;
				if (!m_requested.TryGetValue(provider, out ids))
				{
					ids = new HashSet<long>();
					m_requested[provider] = ids;
				}
				return ids;
			}
		}

		public void Send(byte[] message)
		{
			try
			{
				lock (Stream)
				{
					Stream.Write(message, 0, message.Length);
				}
			}
			catch (IOException)
			{
				Close();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void Close()
		{
			m_tcp.Close();
		}
	}

	/// <summary>
	/// One stream of live data: its setup, and which of its channels the clients asked for. Data
	/// goes only to the clients that asked for the channel. The owner hears of requests through
	/// native function pointers void(long long* ids, int count).
	/// </summary>
	internal sealed unsafe class ProviderEngine
	{
		private readonly TelemetryServerEngine m_server;
		private readonly delegate* unmanaged[Stdcall]<long*, int, void> m_requestChannels;
		private readonly delegate* unmanaged[Stdcall]<long*, int, void> m_revokeChannels;
		private readonly object m_lock = new object();
		private PdsDocument m_setup;

		public ProviderEngine(TelemetryServerEngine server, string name, IDictionary<string, string> properties, int priority, IntPtr requestChannels, IntPtr revokeChannels)
		{
			m_server = server;
			Name = name;
			Priority = priority;
			m_requestChannels = (delegate* unmanaged[Stdcall]<long*, int, void>)requestChannels;
			m_revokeChannels = (delegate* unmanaged[Stdcall]<long*, int, void>)revokeChannels;
			m_setup = new PdsDocument();
			if (properties != null)
			{
				foreach (KeyValuePair<string, string> property in properties)
				{
					m_setup.Properties[property.Key] = property.Value;
				}
			}
		}

		public string Name { get; private set; }
		public int Priority { get; private set; }

		public void Configure(PdsDocument setup)
		{
			long[] revoked;
			lock (m_lock)
			{
				foreach (KeyValuePair<string, string> property in m_setup.Properties.Where(p => !setup.Properties.ContainsKey(p.Key)))
				{
					setup.Properties[property.Key] = property.Value;
				}
				m_setup = setup;
				revoked = m_server.Clients.SelectMany(c => c.RequestedIds(Name)).Distinct().ToArray();
				foreach (ClientConnection client in m_server.Clients)
				{
					client.RequestedIds(Name).Clear();
				}
			}
			Notify(m_revokeChannels, revoked);
			foreach (ClientConnection client in m_server.Clients.Where(c => c.Wants(this)))
			{
				SendSetup(client);
			}
		}

		public void SendSetup(ClientConnection client)
		{
			lock (m_lock)
			{
				client.Send(TelemetryWire.Build(TelemetryWire.Setup, w =>
				{
					w.Write(Name);
					m_setup.WriteDefinitions(w);
				}));
			}
		}

		public int AddChannelData(ushort id, tagInternalDataType type, long startTime, long interval, bool continuous, double[] values)
		{
			lock (m_lock)
			{
				if (id >= m_setup.Channels.Count)
				{
					return HResults.E_CHANNELNOTFOUND;
				}
				if (m_setup.Channels[id].RawDataType != type)
				{
					return HResults.E_INVALIDDATATYPE;
				}
			}
			Publish(TelemetryWire.Data, w =>
			{
				w.Write(id);
				w.Write(startTime);
				w.Write(interval);
				w.Write(continuous);
				w.Write(values.Length);
				foreach (double value in values)
				{
					w.Write(value);
				}
			}, id);
			return HResults.S_OK;
		}

		public void UpdateProperties(IDictionary<string, string> properties)
		{
			lock (m_lock)
			{
				foreach (KeyValuePair<string, string> property in properties)
				{
					m_setup.Properties[property.Key] = property.Value;
				}
			}
			Publish(TelemetryWire.Properties, w => TelemetryWire.WriteProperties(w, properties), null);
		}

		/// <summary>
		/// Sends to every client of this provider; with a channel id, only to those that asked for it.
		/// </summary>
		public void Publish(byte kind, Action<BinaryWriter> payload, long? channelId)
		{
			byte[] message = TelemetryWire.Build(kind, w =>
			{
				w.Write(Name);
				payload(w);
			});
			foreach (ClientConnection client in m_server.Clients.Where(c => c.Wants(this)))
			{
				if (channelId == null || client.RequestedIds(Name).Contains(channelId.Value))
				{
					client.Send(message);
				}
			}
		}

		/// <summary>
		/// Records a client's requests; the owner hears of ids that nobody had asked for before,
		/// and of ids that nobody asks for any more.
		/// </summary>
		public void ChangeRequests(ClientConnection client, ICollection<long> ids, bool requested)
		{
			List<long> changed = new List<long>();
			lock (m_lock)
			{
				HashSet<long> own = client.RequestedIds(Name);
				foreach (long id in ids.ToArray())
				{
					bool heldElsewhere = m_server.Clients.Any(c => c != client && c.RequestedIds(Name).Contains(id));
					bool ownChanged = requested ? own.Add(id) : own.Remove(id);
					if (ownChanged && !heldElsewhere)
					{
						changed.Add(id);
					}
				}
			}
			Notify(requested ? m_requestChannels : m_revokeChannels, changed.ToArray());
		}

		private static void Notify(delegate* unmanaged[Stdcall]<long*, int, void> callback, long[] ids)
		{
			if (ids.Length == 0)
			{
				return;
			}
			fixed (long* p = ids)
			{
				callback(p, ids.Length);
			}
		}
	}
}

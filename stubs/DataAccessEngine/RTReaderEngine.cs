// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: live readers
// (over TCP from a telemetry server, or from UDP broadcasts), the forwarder that republishes what a
// reader receives, and the engine's telemetry entry points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DataAccessEngine;

public static unsafe class CTelemetryIdNative
{
	public static CRTTelemetryServer* CreateTelemetryServer(int port, IntPtr clientChange, IntPtr clientPeerInfoReceived, IntPtr logEntry, IntPtr isLicensedChanged)
	{
		return NativeHandle.Alloc<CRTTelemetryServer>(new TelemetryServerEngine(port, clientChange, clientPeerInfoReceived, logEntry));
	}

	public static CRTTelemetryForwarder* CreateTelemetryForwarder()
	{
		return NativeHandle.Alloc<CRTTelemetryForwarder>(new ForwarderEngine());
	}

	/// <summary>
	/// The file that carries the engine's version; release it with DeleteString.
	/// </summary>
	public static char* GetVersionInformationPath()
	{
		return (char*)Marshal.StringToHGlobalUni(typeof(NativeHandle).Assembly.Location);
	}

	public static void DeleteString(char* psz)
	{
		Marshal.FreeHGlobal((IntPtr)psz);
	}
}

/// <summary>
/// Republishes what its reader receives through an output provider, once one is set.
/// </summary>
public unsafe struct CRTTelemetryForwarder
{
	private IntPtr m_self;

	internal ForwarderEngine Engine { get { return (ForwarderEngine)GCHandle.FromIntPtr(m_self).Target; } }

	public void SetOutput(CRTTelemetryProvider* pProvider)
	{
		Engine.SetOutput(pProvider == null ? null : pProvider->Engine);
	}

	public static void Delete(CRTTelemetryForwarder* pForwarder)
	{
		if (pForwarder != null)
		{
			NativeHandle.Free(pForwarder);
		}
	}
}

/// <summary>
/// A live reader: keeps what arrives in a document that the reader interfaces read.
/// </summary>
public unsafe struct CInternalRTReader
{
	private IntPtr m_self;

	private RTReaderEngine Engine { get { return (RTReaderEngine)GCHandle.FromIntPtr(m_self).Target; } }

	/// <param name="setupChanged">Called (void()) when a setup arrives.</param>
	/// <param name="propertiesChanged">Called (void()) when outing properties change.</param>
	public static CInternalRTReader* Create(IntPtr setupChanged, IntPtr propertiesChanged)
	{
		return NativeHandle.Alloc<CInternalRTReader>(new RTReaderEngine(setupChanged, propertiesChanged));
	}

	public static void Delete(CInternalRTReader* pReader)
	{
		if (pReader != null)
		{
			pReader->Engine.Disconnect();
			InternalPdsReaderInterfaces.Delete(pReader->Engine.Interfaces);
			NativeHandle.Free(pReader);
		}
	}

	public InternalPdsReaderInterfaces* GetInterfaces()
	{
		return Engine.Interfaces;
	}

	public int ConnectDirect(string server, ushort port, string source, int timeoutMilliseconds, CRTTelemetryForwarder* pForwarder)
	{
		return Engine.ConnectDirect(server, port, source, timeoutMilliseconds, pForwarder == null ? null : pForwarder->Engine);
	}

	public int ConnectBroadcast(IPAddress localInterface, IPEndPoint informationAddress, uint receiveBufferSizeMB, string watchMachine, string[] telemetryMachines)
	{
		return Engine.ConnectBroadcast(localInterface, informationAddress, receiveBufferSizeMB, watchMachine, telemetryMachines);
	}

	/// <summary>
	/// Asks the server for the data of these channels.
	/// </summary>
	public int RequestChannels(string[] names, bool requested)
	{
		return Engine.RequestChannels(names, requested);
	}
}

namespace DataAccessEngine
{
	internal sealed unsafe class RTReaderEngine
	{
		private readonly delegate* unmanaged[Stdcall]<void> m_setupChanged;
		private readonly delegate* unmanaged[Stdcall]<void> m_propertiesChanged;
		private readonly PdsSession m_session;
		// provider name -> channel names by id
		private readonly Dictionary<string, List<string>> m_channelIds = new Dictionary<string, List<string>>();
		private TcpClient m_tcp;
		private UdpClient m_udp;
		private ForwarderEngine m_forwarder;
		private Thread m_receiver;

		public RTReaderEngine(IntPtr setupChanged, IntPtr propertiesChanged)
		{
			m_setupChanged = (delegate* unmanaged[Stdcall]<void>)setupChanged;
			m_propertiesChanged = (delegate* unmanaged[Stdcall]<void>)propertiesChanged;
			m_session = new PdsSession(new PdsDocument(), null, true);
			Interfaces = InternalPdsReaderInterfaces.Create(m_session);
		}

		public InternalPdsReaderInterfaces* Interfaces { get; private set; }

		public int ConnectDirect(string server, ushort port, string source, int timeoutMilliseconds, ForwarderEngine forwarder)
		{
			TcpClient tcp = new TcpClient();
			try
			{
				if (!tcp.ConnectAsync(server, port).Wait(timeoutMilliseconds))
				{
					tcp.Close();
					return HResults.E_READERROR;
				}
			}
			catch (AggregateException)
			{
				tcp.Close();
				return HResults.E_READERROR;
			}
			m_tcp = tcp;
			m_forwarder = forwarder;
			Send(TelemetryWire.Build(TelemetryWire.Hello, w =>
			{
				PdsDocument.WriteText(w, source);
				PdsDocument.WriteText(w, Environment.MachineName + " " + AppDomain.CurrentDomain.FriendlyName);
			}));
			Stream stream = tcp.GetStream();
			m_receiver = new Thread(() =>
			{
				try
				{
					BinaryReader message;
					while ((message = TelemetryWire.Receive(stream)) != null)
					{
						Handle(message);
					}
				}
				catch (IOException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			}) { IsBackground = true, Name = "Telemetry reader" };
			m_receiver.Start();
			return HResults.S_OK;
		}

		/// <summary>
		/// Takes broadcasts ([string machine][message]) from the watched machine and the listed
		/// telemetry machines.
		/// </summary>
		public int ConnectBroadcast(IPAddress localInterface, IPEndPoint informationAddress, uint receiveBufferSizeMB, string watchMachine, string[] telemetryMachines)
		{
			UdpClient udp = new UdpClient();
			try
			{
				udp.ExclusiveAddressUse = false;
				udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				udp.Client.ReceiveBufferSize = (int)(receiveBufferSizeMB * 1024 * 1024);
				udp.Client.Bind(new IPEndPoint(localInterface ?? IPAddress.Any, informationAddress.Port));
				if (IsMulticast(informationAddress.Address))
				{
					udp.JoinMulticastGroup(informationAddress.Address, localInterface ?? IPAddress.Any);
				}
			}
			catch (SocketException)
			{
				udp.Close();
				return HResults.E_READERROR;
			}
			m_udp = udp;
			m_receiver = new Thread(() =>
			{
				try
				{
					while (true)
					{
						IPEndPoint from = null;
						BinaryReader datagram = new BinaryReader(new MemoryStream(udp.Receive(ref from)), Encoding.UTF8);
						string machine = datagram.ReadString();
						if (machine == watchMachine || (telemetryMachines != null && telemetryMachines.Contains(machine)))
						{
							BinaryReader message = TelemetryWire.Receive(datagram.BaseStream);
							if (message != null)
							{
								Handle(message);
							}
						}
					}
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
				catch (EndOfStreamException)
				{
				}
			}) { IsBackground = true, Name = "Telemetry broadcast reader" };
			m_receiver.Start();
			return HResults.S_OK;
		}

		private static bool IsMulticast(IPAddress address)
		{
			byte first = address.GetAddressBytes()[0];
			return first >= 224 && first <= 239;
		}

		public int RequestChannels(string[] names, bool requested)
		{
			if (m_tcp == null)
			{
				return HResults.E_INVALIDOPERATION;
			}
			lock (m_channelIds)
			{
				foreach (KeyValuePair<string, List<string>> provider in m_channelIds)
				{
					long[] ids = names.Select(n => (long)provider.Value.IndexOf(n)).Where(i => i >= 0).ToArray();
					if (ids.Length > 0)
					{
						SendRequest(provider.Key, ids, requested);
					}
				}
			}
			return HResults.S_OK;
		}

		private void SendRequest(string provider, long[] ids, bool requested)
		{
			Send(TelemetryWire.Build(requested ? TelemetryWire.Request : TelemetryWire.Revoke, w =>
			{
				w.Write(provider);
				TelemetryWire.WriteIds(w, ids);
			}));
		}

		private void Send(byte[] message)
		{
			Stream stream = m_tcp.GetStream();
			lock (stream)
			{
				stream.Write(message, 0, message.Length);
			}
		}

		/// <summary>
		/// Closes the connection; returns once the receiving thread (and so its callbacks) has ended.
		/// </summary>
		public void Disconnect()
		{
			if (m_tcp != null)
			{
				m_tcp.Close();
			}
			if (m_udp != null)
			{
				m_udp.Close();
			}
			if (m_receiver != null && m_receiver != Thread.CurrentThread)
			{
				m_receiver.Join(TimeSpan.FromSeconds(5));
			}
		}

		private void Handle(BinaryReader message)
		{
			byte kind = message.ReadByte();
			string provider = message.ReadString();
			switch (kind)
			{
				case TelemetryWire.Setup:
					PdsDocument setup = new PdsDocument();
					setup.ReadDefinitions(message);
					lock (m_channelIds)
					{
						m_channelIds[provider] = setup.Channels.Select(c => c.Name).ToList();
					}
					m_session.Apply(d =>
					{
						foreach (KeyValuePair<string, string> property in setup.Properties)
						{
							d.Properties[property.Key] = property.Value;
						}
						d.Groups.AddRange(setup.Groups.Where(g => !d.Groups.Contains(g)));
						d.Channels.RemoveAll(c => setup.FindChannel(c.Name) != null);
						d.Channels.AddRange(setup.Channels);
						foreach (PdsBlob blob in setup.Blobs)
						{
							d.SetBlob(blob.Name, blob.Type, blob.Data);
						}
						foreach (PdsConstant constant in setup.Constants)
						{
							d.SetConstant(constant.Name, constant.Value, constant.Unit);
						}
					});
					if (m_forwarder != null)
					{
						// A forwarder passes everything on, so it asks for every channel.
						SendRequest(provider, Enumerable.Range(0, setup.Channels.Count).Select(i => (long)i).ToArray(), true);
						m_forwarder.Configure(setup);
					}
					m_setupChanged();
					m_propertiesChanged();
					break;
				case TelemetryWire.Data:
					ushort id = message.ReadUInt16();
					long start = message.ReadInt64();
					long interval = message.ReadInt64();
					bool continuous = message.ReadBoolean();
					double[] values = new double[message.ReadInt32()];
					for (int i = 0; i < values.Length; i++)
					{
						values[i] = message.ReadDouble();
					}
					string name;
					lock (m_channelIds)
					{
						List<string> names;
						name = m_channelIds.TryGetValue(provider, out names) && id < names.Count ? names[id] : null;
					}
					if (name != null)
					{
						long[] times = Enumerable.Range(0, values.Length).Select(i => start + i * interval).ToArray();
						m_session.Apply(d =>
						{
							PdsChannel channel = d.FindChannel(name);
							if (channel != null)
							{
								d.AddChannelData(name, channel.RawDataType, times, values);
							}
						});
						if (m_forwarder != null)
						{
							m_forwarder.AddChannelData(name, start, interval, continuous, values);
						}
					}
					break;
				case TelemetryWire.Event:
					PdsEventRecord record = PdsDocument.ReadEvent(message);
					m_session.Apply(d => d.Events.Add(record));
					if (m_forwarder != null)
					{
						m_forwarder.Output?.Publish(TelemetryWire.Event, w => PdsDocument.WriteEvent(w, record), null);
					}
					break;
				case TelemetryWire.Properties:
					Dictionary<string, string> properties = TelemetryWire.ReadProperties(message);
					m_session.Apply(d =>
					{
						foreach (KeyValuePair<string, string> property in properties)
						{
							d.Properties[property.Key] = property.Value;
						}
					});
					if (m_forwarder != null)
					{
						m_forwarder.Output?.UpdateProperties(properties);
					}
					m_propertiesChanged();
					break;
			}
		}
	}

	internal sealed class ForwarderEngine
	{
		private PdsDocument m_setup;

		public ProviderEngine Output { get; private set; }

		public void SetOutput(ProviderEngine output)
		{
			Output = output;
			if (m_setup != null)
			{
				Output?.Configure(m_setup);
			}
		}

		public void Configure(PdsDocument setup)
		{
			m_setup = setup;
			Output?.Configure(setup);
		}

		public void AddChannelData(string name, long start, long interval, bool continuous, double[] values)
		{
			PdsDocument setup = m_setup;
			int id = setup == null ? -1 : setup.Channels.FindIndex(c => c.Name == name);
			if (id >= 0 && Output != null)
			{
				Output.AddChannelData((ushort)id, setup.Channels[id].RawDataType, start, interval, continuous, values);
			}
		}
	}
}

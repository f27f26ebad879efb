using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DordaVio.DataAccess
{
	public sealed partial class TelemetryServer
	{
		/// <summary>
		/// Adds a stream of live data that clients can ask for by name.
		/// </summary>
		/// <param name="priority">The provider's priority among the server's providers.</param>
		public unsafe TelemetryProvider AddProvider(string name, IDictionary<string, string> properties, int priority)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			if (m_providers.ContainsKey(name))
			{
				throw new ArgumentException("The provider is already present in the server collection", "name");
			}
			TelemetryProvider provider = new TelemetryProvider(m_pTelemetryServer, name, properties, priority);
			m_providers.Add(name, provider);

			EventHandler providersChanged = ProvidersChanged;
			if (providersChanged != null)
			{
				providersChanged(this, EventArgs.Empty);
			}
			return provider;
		}

		/// <summary>
		/// Stops listening and disconnects every client.
		/// </summary>
		public unsafe void Stop()
		{
			if (m_pTelemetryServer != null)
			{
				m_pTelemetryServer->Stop();
			}
		}

		private unsafe void OnClientPeerInfoReceived(RTTelemetryConnectionInformation* pConnectionInfo)
		{
			TelemetryConnectionInformation info = null;
			for (Int32 i = 0; i < m_connections.Count; ++i)
			{
				if (m_connections[i].ConnectionId == pConnectionInfo->ConnectionId)
				{
					info = m_connections[i];
					break;
				}
			}
			if (info == null)
			{
				return;
			}
			info.Address = new string(pConnectionInfo->Address);
			info.PeerInformation = pConnectionInfo->PeerInformation == null ? null : new string(pConnectionInfo->PeerInformation);

			EventHandler<TelemetryConnectionEventArgs> connectionUpdated = ConnectionUpdated;
			if (connectionUpdated != null)
			{
				connectionUpdated(this, new TelemetryConnectionEventArgs(info));
			}
		}
	}

	/// <summary>
	/// A client connected to a <see cref="TelemetryServer"/>.
	/// </summary>
	public sealed class TelemetryConnectionInformation
	{
		public Int32 ConnectionId { get; internal set; }

		/// <summary>Where the client connects from.</summary>
		public string Address { get; internal set; }

		/// <summary>What the client says about itself.</summary>
		public string PeerInformation { get; internal set; }
	}

	public sealed class TelemetryConnectionEventArgs : EventArgs
	{
		public TelemetryConnectionEventArgs(TelemetryConnectionInformation connectionInformation)
		{
			ConnectionInformation = connectionInformation;
		}

		public TelemetryConnectionInformation ConnectionInformation { get; private set; }
	}

	/// <summary>
	/// Keeps the log entry delegate alive and exposes it to unmanaged code.
	/// </summary>
	internal sealed class LogEntryThunk : IDisposable
	{
		private GCHandle m_handle;
		private IntPtr m_functionPointer;

		public LogEntryThunk(Delegate del)
		{
			m_handle = GCHandle.Alloc(del);
			m_functionPointer = Marshal.GetFunctionPointerForDelegate(del);
		}

		public IntPtr GetFunctionPointer()
		{
			return m_functionPointer;
		}

		public void Dispose()
		{
			m_handle.Free();
		}
	}

	/// <summary>
	/// Keeps the licence changed delegate alive and exposes it to unmanaged code.
	/// </summary>
	internal sealed class IsLicensedChangedThunk : IDisposable
	{
		private GCHandle m_handle;
		private IntPtr m_functionPointer;

		public IsLicensedChangedThunk(Delegate del)
		{
			m_handle = GCHandle.Alloc(del);
			m_functionPointer = Marshal.GetFunctionPointerForDelegate(del);
		}

		public IntPtr GetFunctionPointer()
		{
			return m_functionPointer;
		}

		public void Dispose()
		{
			m_handle.Free();
		}
	}
}

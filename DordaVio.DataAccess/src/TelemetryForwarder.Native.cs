using System;

namespace DordaVio.DataAccess
{
	public sealed unsafe partial class TelemetryForwarder
	{
		/// <summary>
		/// Serves what the forwarder's reader receives on the given port, as one provider named
		/// after the input server.
		/// </summary>
		public void StartServer(Int32 port)
		{
			StopServer();
			m_outputServer = new TelemetryServer(port);
			m_provider = m_outputServer.AddProvider(m_inputSourceServer, null);
			m_pForwarder->SetOutput(m_provider.GetProvider());
		}
	}
}

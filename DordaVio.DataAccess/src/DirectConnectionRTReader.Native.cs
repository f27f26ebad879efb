using System;

namespace DordaVio.DataAccess
{
	public sealed partial class DirectConnectionRTReader
	{
		private TelemetryForwarder m_forwarder;

		/// <summary>
		/// A reader bound to a forwarder passes everything it receives on to it.
		/// </summary>
		private DirectConnectionRTReader(DirectConnectionRTReaderSettings settings, TelemetryForwarder forwarder) : this(settings)
		{
			m_forwarder = forwarder;
		}

		private unsafe void Connect(string server, UInt16 port, string source)
		{
			if (String.IsNullOrEmpty(server))
			{
				throw new ArgumentNullException("server");
			}
			int hr = GetRTReader()->ConnectDirect(server, port, source, (int)m_settings.ConnectTimeout.TotalMilliseconds,
				m_forwarder == null ? null : m_forwarder.GetForwarder());
			if (hr < 0)
			{
				throw new DataAccessException("The host could not be opened.", hr);
			}
		}
	}
}

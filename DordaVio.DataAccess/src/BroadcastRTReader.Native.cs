using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DordaVio.DataAccess
{
	public sealed partial class BroadcastRTReader
	{
		/// <summary>
		/// Listens on the settings' information address for what the watched machine and the
		/// listed telemetry machines broadcast.
		/// </summary>
		private unsafe void Connect(IPAddress localInterface, string watchMachine, IList<string> telemetryMachines)
		{
			int hr = GetRTReader()->ConnectBroadcast(localInterface, m_settings.InformationAddress, m_settings.ReceiveBufferSizeMB, watchMachine,
				telemetryMachines == null ? null : telemetryMachines.ToArray());
			if (hr < 0)
			{
				throw new DataAccessException("The information address could not be opened.", hr);
			}
		}
	}
}

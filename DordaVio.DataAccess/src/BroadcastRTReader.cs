/*
 * Static Connect overloads build a BroadcastRTReader from its settings and open it in one step,
 * returning it typed as RTReader. The two shorter overloads pass null for either the watch machine
 * or the telemetry machine list and reuse the full overload.
 */
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Security;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReader/Docs/*'/>
	[SecurityPermission(SecurityAction.Demand, UnmanagedCode=true), SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode=true)]
	public sealed partial class BroadcastRTReader : RTReader
	{
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReader/StaticMethods/Connect/*'/>
		public static RTReader Connect( BroadcastRTReaderSettings settings, System.Net.IPAddress localInterface, string watchMachine, IList<string> telemetryMachines)
		{
			// The constructor is private, so these Connect overloads are the only way to get an
			// instance.
			BroadcastRTReader reader = new BroadcastRTReader( settings );
			// If the instance Connect throws, the exception leaves this method and no reader is
			// returned.
			reader.Connect( localInterface, watchMachine, telemetryMachines );
			return reader;
		}

    	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReader/StaticMethods/ConnectNoMachineWatch/*'/>
		public static RTReader Connect( BroadcastRTReaderSettings settings, System.Net.IPAddress localInterface, IList<string> telemetryMachines)
		{
			return Connect(settings, localInterface, null, telemetryMachines);
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReader/StaticMethods/ConnectNoTelemetryProviders/*'/>
		public static RTReader Connect( BroadcastRTReaderSettings settings, System.Net.IPAddress localInterface, string watchMachine)
		{
			return Connect(settings, localInterface, watchMachine, null);
		}
		
		#region Constructors
		private BroadcastRTReader( BroadcastRTReaderSettings settings ) : base ( settings )
		{
			// The settings go to the RTReader base and are also kept here typed as
			// BroadcastRTReaderSettings.
			m_settings = settings;
		}
		#endregion

		#region Data
		private BroadcastRTReaderSettings m_settings;
		#endregion
	}
}

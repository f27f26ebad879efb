using System;
using System.Net;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReaderSettings/Docs/*'/>
    public sealed class BroadcastRTReaderSettings : RTReaderSettings
	{
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReaderSettings/Constructors/BroadcastRTReaderSettings/*'/>
        public BroadcastRTReaderSettings( )
        {
			// Each new instance gets its own default endpoint, so changing one instance does not
			// affect another.
			m_informationAddress = new IPEndPoint( IPAddress.Parse( "239.1.1.1" ), 4567 );
        }

		#region Properties
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReaderSettings/Properties/InformationAddress/*'/>
		public IPEndPoint InformationAddress
		{
			get { return m_informationAddress; }
			set
			{
                // A null value throws NullReferenceException here, not DataAccessException. Only
                // IPv4 endpoints are accepted.
                if (value.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    throw new DataAccessException("Only IPv4 addressing is supported.");
                }
				m_informationAddress = value;
			}
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReaderSettings/Properties/TTL/*'/>
		public UInt16 TTL
		{
			get { return m_TTL; }
			set { m_TTL = value; }
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/RTReaderTypes/BroadcastRTReaderSettings/Properties/ReceiveBufferSizeMB/*'/>
		public UInt32 ReceiveBufferSizeMB
		{
			get { return m_receiveBufferSizeMB; }
			set
			{
				// The valid range is 1 to 100 MB inclusive; 0 and 101 both throw.
				if ( value < 1 )
				{
					throw new DataAccessException( "Minimum receive buffer size is 1MB" );
				}
				if ( value > 100 )
				{
					throw new DataAccessException( "Maximum receive buffer size is 100MB" );
				}
				m_receiveBufferSizeMB = value;
			}
		}
		/// <summary>
		/// Get a BroadcastRTReaderSettings with the default values already supplied.  For information
		/// on these values see the documentation for those properties.
		/// </summary>
		/// <returns>A valid settings configuration.</returns>
		public static BroadcastRTReaderSettings Default
		{
			// Returns a fresh instance on each get, so changes to one result never leak into
			// another.
			get { return new BroadcastRTReaderSettings( ); }
		}
		#endregion

		#region Data
		/// <summary>
		/// A TTL of 1 keeps multicast on the local subnet.
		/// </summary>
		private ushort m_TTL = 1;	// By default, traffic is only forwarded on its source subnet.
		private UInt32 m_receiveBufferSizeMB = 5; // By default, 5MB
		private IPEndPoint m_informationAddress;	// specify a single MCAST Address.  However, there is no
													// harm in using UNICAST if one doesn't care.
		#endregion
    }
}

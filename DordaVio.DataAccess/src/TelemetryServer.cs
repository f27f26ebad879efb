/*
 * Hosts an unmanaged telemetry server on a port and turns its callbacks into .NET events. The
 * constructor wraps four managed handlers in thunks that hold the delegates and pass their
 * function pointers to the native server, which calls back on client changes, client peer
 * information, log entries and license changes. OnClientChange keeps m_connections in step with
 * the native side by connection id, and providers are kept by name in m_providers. Disposal stops
 * the server, disposes the providers and only then frees the thunks.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Docs/*'/>
	public sealed partial class TelemetryServer : IDisposable
	{
		/// <summary>
		/// MarshalAs U1 marshals added as a one-byte bool instead of the default four-byte Win32
		/// BOOL.
		/// </summary>
		private unsafe delegate void ClientChangeDelegate( [MarshalAs( UnmanagedType.U1 )] bool added,
									RTTelemetryConnectionInformation* pConnectionInfo );
		private unsafe delegate void ClientPeerInfoRecievedDelegate( RTTelemetryConnectionInformation* pConnectionInfo );
		private unsafe delegate void LogEntryDelegate( char* pszLogEntry );
		private delegate void IsLicensedChangedDelegate();
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Constructors/TelemetryServer/*'/>
		public unsafe TelemetryServer( Int32 port )
		{
			m_port = port;
			m_providers = new Dictionary<string, TelemetryProvider>( );
			m_connections = new List<TelemetryConnectionInformation>( );

			// Each delegate goes into a thunk that is kept in an IDisposable field until
			// DelayFree, so the delegate stays reachable while the native server holds its
			// function pointer.
			ClientChangeThunk clientChange = new ClientChangeThunk( new ClientChangeDelegate( OnClientChange ) );
			m_clientChange = clientChange;
			ClientPeerInfoThunk clientPeerInfoReceived = new ClientPeerInfoThunk( new ClientPeerInfoRecievedDelegate( OnClientPeerInfoReceived ) );
			m_clientPeerInfoReceived = clientPeerInfoReceived;
			LogEntryThunk logEntry = new LogEntryThunk( new LogEntryDelegate( OnLogEntry ) );
			m_logEntry = logEntry;
			IsLicensedChangedThunk isLicensedChanged = new IsLicensedChangedThunk( new IsLicensedChangedDelegate( OnIsLicensedChanged ) );
			m_isLicensedChanged = isLicensedChanged;
			// The thunks are already stored in fields when their function pointers are handed
			// over, so the delegates live at least as long as this object.
			m_pTelemetryServer = CTelemetryIdNative.CreateTelemetryServer( port,
										clientChange.GetFunctionPointer( ),
										clientPeerInfoReceived.GetFunctionPointer( ),
										logEntry.GetFunctionPointer( ),
										isLicensedChanged.GetFunctionPointer( ) );
			// Keeps this object reachable until the native server has been created and its pointer
			// stored.
			GC.KeepAlive( this );
		}

		private void DelayFree()
		{
			// Stop runs before anything is released, and the thunks are disposed last, so the
			// callback delegates stay alive until the server has been stopped.
			Stop( );

			if ( m_providers != null ) {
				// Null entries in the dictionary are skipped.
				foreach ( TelemetryProvider provider in m_providers.Values ) {
					if ( provider != null ) {
						provider.Dispose( );
					}
				}
				IDisposable disp;
				if ( null != ( disp = m_providers as IDisposable ) ) disp.Dispose( );
			}
			IDisposable disp2;
			if ( null != ( disp2 = m_connections as IDisposable ) ) disp2.Dispose( );

			// Freeing the thunks releases their handles, after which the delegates behind the
			// native function pointers may be collected.
			if ( m_clientChange != null ) { m_clientChange.Dispose( ); }
			if ( m_clientPeerInfoReceived != null ) { m_clientPeerInfoReceived.Dispose( ); }
			if ( m_logEntry != null ) { m_logEntry.Dispose( ); }
			if ( m_isLicensedChanged != null ) { m_isLicensedChanged.Dispose( ); }
		}

		#region Properties and Events

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Events/ConnectionAdded/*'/>
		public event EventHandler<TelemetryConnectionEventArgs> ConnectionAdded;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Events/ConnectionUpdated/*'/>
		public event EventHandler<TelemetryConnectionEventArgs> ConnectionUpdated;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Events/ConnectionRemoved/*'/>
		public event EventHandler<TelemetryConnectionEventArgs> ConnectionRemoved;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Properties/Connections/*'/>
		public IEnumerable<TelemetryConnectionInformation> Connections
		{
			get { return m_connections; }
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Events/IsLicensedChanged/*'/>
		public event EventHandler IsLicensedChanged;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Events/LogEntry/*'/>
		public event EventHandler<LogEntryEventArgs> LogEntry;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Methods/AddProvider/*'/>
		public TelemetryProvider AddProvider( string name, IDictionary<string, string> properties )
		{
			// Forwards to the three-argument overload with 0 as the last argument.
			return AddProvider( name, properties, 0 );
		}

		internal IEnumerable<string> Providers
		{
			get { return m_providers.Keys; }
		}

		internal event EventHandler ProvidersChanged;

		internal TelemetryProvider GetProvider( string name )
		{
			// Null or empty names throw ArgumentNullException and unknown names throw
			// ArgumentException, instead of the KeyNotFoundException the indexer would raise.
			if ( string.IsNullOrEmpty( name ) ) {
				throw new ArgumentNullException( "name" );
			}
			if ( !m_providers.ContainsKey( name ) ) {
				throw new ArgumentException( "The provider is not present in the server collection", "name" );
			}
			return m_providers[name];
		}

		[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
		private unsafe void OnClientChange( [MarshalAs( UnmanagedType.U1 )] bool added, RTTelemetryConnectionInformation* pConnectionInfo )
		{
			TelemetryConnectionInformation existingInfo = null;

			// The connection id is read as the first Int32 of the native connection information,
			// and m_connections is searched linearly for a match.
			for ( Int32 i = 0; i < m_connections.Count; ++i ) {
				if ( m_connections[i].ConnectionId == *( Int32* )pConnectionInfo ) {
					existingInfo = m_connections[i];
					break;
				}
			}

			// An added client gets a new entry holding only its id; the assertion checks, in debug
			// builds only, that the id was not already listed. Example: added true with id 7
			// appends an entry for 7 and raises ConnectionAdded with it.
			if( added ) {
				Debug.Assert( existingInfo == null );
				existingInfo = new TelemetryConnectionInformation( );
				existingInfo.ConnectionId = *( Int32* )pConnectionInfo;
				m_connections.Add( existingInfo );

				// The handler is copied to a local first, so an unsubscribe on another thread
				// between the null check and the call cannot leave a null delegate to invoke.
				EventHandler<TelemetryConnectionEventArgs> connectionAdded = ConnectionAdded;

				if ( connectionAdded != null ) {
					connectionAdded( this, new TelemetryConnectionEventArgs( existingInfo ) );
				}
			} else {
				// On removal the debug assertion expects the id to be listed; the entry is removed
				// first and then passed to ConnectionRemoved.
				Debug.Assert( existingInfo != null );
				m_connections.Remove( existingInfo );

				EventHandler<TelemetryConnectionEventArgs> connectionRemoved = ConnectionRemoved;

				if ( connectionRemoved != null ) { 
					connectionRemoved( this, new TelemetryConnectionEventArgs( existingInfo ) );
				}
			}
		}

		[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
		private unsafe void OnLogEntry( char* pszLogEntry )
		{
			EventHandler<LogEntryEventArgs> logEntry = LogEntry;

            // new string(char*) copies characters up to the first null terminator, so the managed
            // entry does not depend on the native buffer; the arguments are built even when no
            // handler is subscribed.
            LogEntryEventArgs logEntryEventArgs = new LogEntryEventArgs(new string(pszLogEntry));

			if ( logEntry != null ) {
				logEntry( this, logEntryEventArgs );
			}

		}

		[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
		private void OnIsLicensedChanged()
		{
			EventHandler isLicensedChanged = IsLicensedChanged;
			// EventArgs.Empty is passed because this event carries no data.
			EventArgs isLicensedChangedEventArgs = EventArgs.Empty;

			if ( isLicensedChanged != null ) {
				isLicensedChanged( this, isLicensedChangedEventArgs );
			}
		}
		#endregion

		#region Data

		private int m_port; // the telemetry port number on which TelemServer listens
		private Dictionary<string, TelemetryProvider> m_providers;	// A list of all telemetry providers, by name
		private List<TelemetryConnectionInformation> m_connections; // A list of client connections monitoring the server.
		private unsafe CRTTelemetryServer* m_pTelemetryServer; // pointer to unmanaged telemetry server

		private	// Holders for the client changed, peer info, logging and license changed delegates.  They
				// keep the delegates alive while the unmanaged server holds their function pointers.
		IDisposable m_clientChange; // this prevents the destruction of the client changed delegate
		IDisposable m_clientPeerInfoReceived; // this prevents the destruction of the client connect message delegate
		IDisposable m_logEntry; // this prevents the destruction of the Logging delegate
		IDisposable m_isLicensedChanged; // this prevents the destruction of the IsLicensed delegate
		
		#endregion

		#region IDisposable Members
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/TelemetryServer/Methods/Dispose/*'/>
		[HandleProcessCorruptedStateExceptions]
		protected void Dispose( bool disposing )
		{
			if( disposing )
			{
				DelayFree();
			}
			else
			{
				// With disposing false only Stop runs; the providers and thunks are left
				// untouched.
				Stop();
			}
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/IDisposable/Dispose/*'/>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		#endregion
	}
}

using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryForwarderTypes/TelemetryForwarder/Docs/*'/>
	[SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode=true), SecurityPermission(SecurityAction.Demand, UnmanagedCode=true)]
	public sealed unsafe partial class TelemetryForwarder : IDisposable
	{
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryForwarderTypes/TelemetryForwarder/Constructors/TelemetryForwarder/*'/>
		public TelemetryForwarder( DirectConnectionRTReaderSettings readerSettings, string inputSourceServer, UInt16 readerPort, string readerSource)
		{

			m_readerSettings = readerSettings;
			m_inputSourceServer = inputSourceServer;
			m_readerPort = readerPort;
			m_readerSource = readerSource;

			// The fields are assigned before the arguments are checked, so a throw leaves them
			// partly set on an object that is never returned.
			if ( readerSettings == null )
			{
				throw new ArgumentNullException( "readerSettings" );
			}

			if ( string.IsNullOrEmpty( inputSourceServer ) ) {
				throw new ArgumentNullException( "inputSourceServer" );
			}

			// The native forwarder is created only after both arguments pass validation.
			m_pForwarder = CTelemetryIdNative.CreateTelemetryForwarder();
			GC.KeepAlive( this );
		}

		private void DelayFree()
		{
			// The reader goes first and the native forwarder last, so nothing is passed on to a
			// deleted forwarder.
			if ( m_reader != null ) {
				m_reader.Dispose();
				m_reader = null;
			}
			FreeServer();
			if ( m_pForwarder != null ) {
				CRTTelemetryForwarder.Delete( m_pForwarder );
				m_pForwarder = null;
			}
		}

		private void FreeServer()
		{
			// StopServer already disposes the output server and sets it to null, so the block
			// below does nothing after it.
			StopServer();
			if ( m_outputServer != null ) {
				m_outputServer.Dispose();
				m_outputServer = null;
			}
		}
		
		[HandleProcessCorruptedStateExceptions]
		protected void Dispose( bool disposing )
		{
			if( disposing )
			{
				DelayFree();
			}
			else
			{
				FreeServer();
			}
		}

		/// <summary>
		/// This function connects a reader to the forwarder.  Only one reader can ever be connected
		/// to a forwarder.  If more than one is requested an exception will be thrown.
		/// </summary>
		public RTReader GetReader()
		{
			// Only the first reader is kept; a second call throws a plain Exception.
			if ( m_reader != null )
			{
				throw new Exception( "Only one RTReader can be created." );
			}

            // Passing this ties the reader to the forwarder so incoming data is relayed.
            RTReader reader= DirectConnectionRTReader.Connect(m_readerSettings, m_inputSourceServer, m_readerPort, m_readerSource, this);

        	 m_reader = reader;
		
            return reader;
		}

		/// <summary>
		/// This function is for internal use only.
		/// NOTE: There is no guarantee of exception safety.
		/// </summary>
		internal CRTTelemetryForwarder* GetForwarder()
		{
			return m_pForwarder;
		}

		/// <summary>
		/// Stop the forwarding process
		/// </summary>
		private void StopServer()
		{
			if ( m_outputServer != null )
			{
				// The server is stopped before it is disposed, and the field is cleared so
				// repeated calls do nothing.
				m_outputServer.Stop();
				m_outputServer.Dispose();
				m_outputServer = null;
			}
		}

		#region Data
		private RTReader m_reader;
		private DirectConnectionRTReaderSettings m_readerSettings;
		private string m_inputSourceServer;
		private UInt16 m_readerPort;
		private string m_readerSource;
		private TelemetryServer m_outputServer;
		private TelemetryProvider m_provider;
		private CRTTelemetryForwarder* m_pForwarder;	// Pointer to the unmanaged forwarder
		#endregion

		#region IDisposable Members

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/IDisposable/Dispose/*'/>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		#endregion
	}
}

using System;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// This is the <c>RTReader</c> for a managed connection (DirectConnection).
	/// </summary>
	/// <remarks>
	/// This object has unmanaged references.
	/// </remarks>
	/// <seealso cref="RTReader"/>
	[SecurityPermission( SecurityAction.Demand, UnmanagedCode = true )]
	[SecurityPermission( SecurityAction.InheritanceDemand, UnmanagedCode = true )]
	public sealed partial class DirectConnectionRTReader : RTReader
	{
		/// <summary>
		/// This creates a connection to the remote computer relay station for a managed connection
		/// and gets the telemetry setup.
		/// </summary>
		/// <remarks>
		/// The host must not be unreasonably restricted by any firewall.  Since the connection to
		/// the RelayStation is a telemetry connection, the Firewall must allow the traffic through
		/// on the correct port.  Moreover, the connection must be able to support bandwidth high
		/// enough to permit the full telemetry rate.
		/// <para>If a Null setup is returned, meaning that no providers were specified, the forwarder will
		/// forward everything served by the provider to which it is connected.</para>
		/// The calling program takes responsibility for disposing of this object.
		/// </remarks>
		/// <param name="server">
		/// The name of the host, the computer-name within the domain.  This is a required parameter.
		/// </param>
		/// <param name="port">
		/// The port number on the host.  This is a required parameter.
		/// </param>
		/// <param name="source">
		/// The source filter, a comma-delimited list of streams (telemetry providers).  This parameter
		/// may be null, in which case every stream is requested.
		/// </param>
		/// <returns>An open reader.</returns>
		/// <seealso cref="RTReader"/>
		/// <seealso cref="TelemetryForwarder"/>
		/// <seealso cref="TelemetryProvider"/>
		/// <seealso cref="TelemetrySetup"/>
		/// <exception cref="DataAccessException">
		/// <para>The host could not be opened.  The network may be unavailable.</para>
		/// <para>This is not a managed connection.  Managed connections are forwarded.  This type of connection
		/// is the low bandwidth output from one of the other reader classes.</para>
		/// </exception>
		public static RTReader Connect( DirectConnectionRTReaderSettings settings, string server, UInt16 port, string source )
		{
			// The reader is returned only after Connect succeeds. If Connect throws, the new
			// reader is never disposed here.
			DirectConnectionRTReader reader = new DirectConnectionRTReader( settings );
			reader.Connect( server, port, source );
			return reader;
		}

		/// <summary>
		/// Forwarder overload used by TelemetryForwarder.GetReader. The built reader is bound to
		/// that forwarder before it connects.
		/// </summary>
		internal static RTReader Connect( DirectConnectionRTReaderSettings settings, string server, UInt16 port, string source, TelemetryForwarder forwarder )
		{
			DirectConnectionRTReader reader = new DirectConnectionRTReader( settings, forwarder );
			reader.Connect( server, port, source );
			return reader;
		}
	
		/// <summary>
		/// This creates a connection to the remote computer relay station for a managed connection
		/// and gets the telemetry setup.
		/// </summary>
		/// <remarks>
		/// The host must not be unreasonably restricted by any firewall.  Since the connection to
		/// the RelayStation is a telemetry connection, the Firewall must allow the traffic through
		/// on the correct port.  Moreover, the connection must be able to support bandwidth high
		/// enough to permit the full telemetry rate.
		/// <para>If a Null setup is returned, meaning that no providers were specified, the forwarder will
		/// forward everything served by the provider to which it is connected.</para>
		/// The calling program takes responsibility for disposing of this object.
		/// </remarks>
		/// <param name="server">
		/// The name of the host, the computer-name within the domain.  This is a required parameter.
		/// </param>
		/// <param name="port">
		/// The port number on the host.  This is a required parameter.
		/// </param>
		/// <returns>An open reader.</returns>
		/// <seealso cref="RTReader"/>
		/// <seealso cref="TelemetryForwarder"/>
		/// <seealso cref="TelemetryProvider"/>
		/// <seealso cref="TelemetrySetup"/>
		/// <exception cref="DataAccessException">
		/// <para>The host could not be opened.  The network may be unavailable.</para>
		/// <para>This is not a managed connection.  Managed connections are forwarded.  This type of connection
		/// is the low bandwidth output from one of the other reader classes.</para>
		/// </exception>
		public static RTReader Connect( DirectConnectionRTReaderSettings settings, string server, UInt16 port )
		{
			// A null source requests every stream, as the source parameter documents.
			return Connect( settings, server, port, null );
		}

		#region Constructors
		/// <summary>
		/// Constructs a new object of type <c>DirectConnectionRTReader</c>.
		/// </summary>
		private DirectConnectionRTReader( DirectConnectionRTReaderSettings settings ) : base( settings )
		{
			// The settings are kept with their derived type, so direct-connection options stay
			// reachable without a cast from the base.
			m_settings = settings;
		}
		#endregion

		#region Data
		private DirectConnectionRTReaderSettings m_settings;
		#endregion
	}
}

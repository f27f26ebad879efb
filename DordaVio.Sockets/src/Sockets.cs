/*
 * Wraps native Winsock sockets and an ICMP echo helper in managed classes that own raw handles and
 * pointers and free them through the dispose pattern. SocketException marks some native error
 * codes as terminal and carries that flag through serialization. BaseSocket holds the socket
 * handle and socket event. Its Dispose(true) first runs CleanUp, which subclasses override to
 * signal a die event and join their worker thread before the base detaches and closes the event.
 * Only then does it close the handle. Socket, ListeningSocket and UdpSocket start their worker
 * thread only after native setup succeeds, and their sink notifications are dropped once the die
 * event is set. IcmpEcho and IcmpEchoAuto own a natively allocated echo object, and IcmpEchoAuto
 * re-sends echoes to its destinations whenever network addresses change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Threading;
using System.Runtime.CompilerServices;

namespace DordaVio.Sockets {
[System.Serializable]
public class SocketException : System.Exception {
/// <summary>
/// Only the error-code constructor and deserialization can set this; every other constructor leaves
/// it false.
/// </summary>
private bool m_bIsTerminalSocketError;

protected SocketException ( 
	 System.Runtime.Serialization.SerializationInfo info
	,System.Runtime.Serialization.StreamingContext context
	) : base( info, context ) {
m_bIsTerminalSocketErrorId = "IsTerminalSocketError"
;
	// Reads back the value GetObjectData stored under the same key; a stream without that entry
	// makes GetValue throw SerializationException.
	m_bIsTerminalSocketError = (System.Boolean)info.GetValue( m_bIsTerminalSocketErrorId, typeof( bool ) )
	;
}

private readonly string m_bIsTerminalSocketErrorId = "IsTerminalSocketError";

public SocketException(
	 System.String message
	,System.Exception innerException
	) : base( message, innerException ) {
}

public SocketException( 
	 System.String message
	,System.Int32 errorCode
	) : base( string.Format( "{0} ({1})", message, errorCode ) ) {
	// The code is appended to the message, so ("Port in use", 10048) yields "Port in use (10048)".
	// Because 10048 is not listed below, IsTerminalSocketError stays false.
	switch( errorCode ) {
		case 6:
		case 8:
		case 87:
		case 10013:
		case 10014:
		case 10024:
		case 10040:
		case 10041:
		case 10042:
		case 10044:
		case 10045:
		case 10046:
		case 10047:
			// Only the codes listed above mark the error as terminal; any other code takes the
			// default branch and leaves the flag false.
			m_bIsTerminalSocketError = true;
			break;
		default:
			break;
	}
}

public SocketException (
	 System.String message
	) : base( message ) {}

public SocketException () {}

public System.Boolean IsTerminalSocketError {
	[return: MarshalAs( UnmanagedType.U1 )]
	get {
		return m_bIsTerminalSocketError;
	}
}

/// <summary>
/// The LinkDemand limits direct callers to code holding the serialization formatter permission.
/// </summary>
[SecurityPermission( SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter )]
public override void GetObjectData ( 
	 System.Runtime.Serialization.SerializationInfo si
	,System.Runtime.Serialization.StreamingContext sc
	) {
	base.GetObjectData( si, sc );
	// Written after the base data, under the key the deserializing constructor reads.
	si.AddValue( m_bIsTerminalSocketErrorId, m_bIsTerminalSocketError );
}
}

}

namespace DordaVio.Sockets {
internal partial class AddressTranslator : System.IDisposable {
	/// <summary>
	/// Native memory that Address exposes as a sockaddr pointer; FreeBuffer releases it.
	/// </summary>
	unsafe byte* m_pBuffer;

	public AddressTranslator(
		 System.Net.IPEndPoint endPoint
		 ) {
		m_endPoint = endPoint;
		// Address and Length then expose whatever buffer and length this leaves in place, and
		// Listen passes both straight to bind.
		SetupFromEndPoint( endPoint );
	}

	/// <summary>
	/// Runs only if Dispose was never called, so the native buffer is still released.
	/// </summary>
	~AddressTranslator () {
		Dispose( false );
	}

	private unsafe void FreeBuffer () {
		NativeMethods.Free( m_pBuffer );
		// Nulling the pointer makes Address return null after disposal instead of a dangling
		// pointer.
		m_pBuffer = null;
		// Keeps this object reachable until the native free returns, so the finalizer cannot run
		// during the call.
		GC.KeepAlive( this );
	}

	public unsafe sockaddr* Address {
		get {
			 return (sockaddr*)m_pBuffer;
		}
	}

	public Int32 Length {
		get {
			return m_nBufferLength;
		}
	}

	public System.Net.IPEndPoint EndPoint {
		get {
			return m_endPoint;
		}
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose ( 
		 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean disposing
		) {
		// Both the dispose and finalizer paths release only the native buffer, because the class
		// owns nothing else.
		FreeBuffer();
	}

	public void Dispose () {
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	private System.Net.IPEndPoint m_endPoint;
	private System.Int32 m_nBufferLength;
}
}

namespace DordaVio.Sockets {
public partial class BaseSocket : System.IDisposable {
	~BaseSocket () {
		CleanupUnmanaged();
	}

	/// <summary>
	/// ulong.MaxValue means "no open socket". Cleanup resets the field to that value, so a second
	/// cleanup skips closesocket.
	/// </summary>
	protected ulong m_hSocket;
	protected System.Threading.AutoResetEvent m_socketEvent;
	/// <summary>
	/// Once true, cleanup calls WSACleanup a single time and then clears the flag.
	/// </summary>
	bool m_cleanUpSockets;

	private void CleanupUnmanaged () {
		if( m_hSocket != ulong.MaxValue ) {
			NativeMethods.closesocket( m_hSocket );
			m_hSocket = ulong.MaxValue;
		}
		if( m_cleanUpSockets ) {
			NativeMethods.WSACleanup();
			m_cleanUpSockets = false;
		}
		GC.KeepAlive( this );
	}
	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose ( 
		 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean disposing
		) {
		// The managed path runs CleanUp first, so worker threads stop and event selection is
		// removed while the handle is still open. Only after that is the socket closed.
		if( disposing ) {
			CleanUp();
			CleanupUnmanaged();
		} else {
			CleanupUnmanaged();
		}
	}
	public void Dispose () {
		Dispose( true );
		GC.SuppressFinalize( this );
	}
	protected virtual unsafe void CleanUp () {
		if( m_socketEvent != null ) {
			if ( m_hSocket != ulong.MaxValue ) {
				// A zero mask detaches the event from the socket before the event is closed, so
				// the socket no longer signals a closed handle.
				NativeMethods.WSAEventSelect( m_hSocket, m_socketEvent.Handle.ToPointer(), 0 );
			}
			m_socketEvent.Close();
		}
		GC.KeepAlive( this );
	}
}
}

namespace DordaVio.Sockets {
public partial class Socket : DordaVio.Sockets.BaseSocket {
	public Socket(
		 ISocketNotifications sink
		,System.Int32 millisecondsTimeout
		,System.String threadName
		) {
		// If the name check fails, Dispose(true) releases whatever was created before the
		// exception is rethrown.
		try {
			if( string.IsNullOrEmpty( threadName ) ) {
				throw new System.ArgumentException( "The thread name is invalid." );
			}
			m_sink = sink;
			m_dieEvent = new ManualResetEvent( false );
			m_writingEvent = new AutoResetEvent( false );
			m_timeout = millisecondsTimeout;
			m_threadName = threadName;
		}
		catch {
			Dispose( true );
			throw;
		}
	}

	public Socket ( 
		 ISocketNotifications sink
		,System.Int32 millisecondsTimeout
		) {
		try {
			m_sink = sink;
			m_dieEvent = new ManualResetEvent( false );
			m_writingEvent = new AutoResetEvent( false );
			m_timeout = millisecondsTimeout;
			m_threadName = "Socket connection thread";
		}
		catch {
			Dispose( true );
			throw;
		}
	}

	/// <summary>
	/// ConnectSocket runs first, so if it throws, no worker thread is started.
	/// </summary>
	public void Connect ( 
		 System.Net.IPEndPoint remoteEndPoint
		,System.Net.IPAddress localAddress
		) {
		ConnectSocket( remoteEndPoint, localAddress );
		m_thread = new Thread( ThreadProc );
		m_thread.Start();
	}

	public void StartWriting () {
		// The event is auto-reset, so several calls made before the worker waits collapse into a
		// single wake-up.
		m_writingEvent.Set();
	}

	/// <summary>
	/// The die event is signalled before Join so the worker can observe shutdown. The join
	/// completes before base.CleanUp closes the socket event the worker may be waiting on.
	/// </summary>
	protected override void CleanUp () {
		if( m_dieEvent != null ) {
			m_dieEvent.Set();
		}
		if( m_thread != null ) {
			m_thread.Join();
			m_thread = null;
		}
		base.CleanUp();
	}

#region ISocketNotifications notifications
	void NotifyConnect ( object state ) {
		// WaitOne(0) polls without blocking. The die event is manual-reset and stays set, so after
		// shutdown begins every later notification is skipped.
		if( !m_dieEvent.WaitOne( 0 ) ) {
			m_sink.OnConnect( this );
		}
	}

	void NotifyConnectFailed ( object state ) {
		if( !m_dieEvent.WaitOne( 0 ) ) {
			// state must be a SocketException; any other object makes this cast throw
			// InvalidCastException.
			m_sink.OnConnectFailed( this, (SocketException)state );
		}
	}

	void NotifyDisconnect ( object state ) {
		if( !m_dieEvent.WaitOne( 0 ) ) {
			m_sink.OnDisconnect( this );
		}
	}
#endregion

	private ISocketNotifications m_sink;
	private enum EventType {
		 Die
		,Socket
		,Write
	}
	private Thread m_thread;
	private string m_threadName;
	private ManualResetEvent m_dieEvent;
	private AutoResetEvent m_writingEvent;
	private Int32 m_timeout;
}
}

namespace DordaVio.Sockets {
public partial class ListeningSocket : DordaVio.Sockets.BaseSocket {
	public ListeningSocket (
		 IListeningSocketNotifications sink
		,System.String threadName
		) {
		try {
			if( string.IsNullOrEmpty( threadName ) ) {
				throw new System.ArgumentException( "The thread name is invalid." );
			}
			m_sink = sink;
			// Unlike Socket, the die event here is auto-reset, so one Set wakes exactly one wait.
			m_dieEvent = new AutoResetEvent( false );
			m_threadName = threadName;
		}
		catch {
			Dispose( true );
			throw;
		}
	}

	public ListeningSocket (
		 IListeningSocketNotifications sink
		) {
		try {
			m_sink = sink;
			m_dieEvent = new AutoResetEvent( false );
			m_threadName = "Socket listening thread"
			;
		} catch {
			Dispose( true );
			throw;
		}
	}

	public unsafe void Listen (
		 System.Net.IPEndPoint endPoint
		) {
		AddressTranslator addrTranslator = null;
		m_hSocket = NativeMethods.socket( (Int32)endPoint.AddressFamily, 1, 0 );
		if( m_hSocket != ulong.MaxValue ) {
			Int32 result;
			// m_socketEvent must already hold an event at this point, or reading its Handle throws
			// NullReferenceException.
			Int32 selectResult = NativeMethods.WSAEventSelect(
				 m_hSocket
				,m_socketEvent.Handle.ToPointer()
				,NativeMethods.FD_ACCEPT
				);
			if( selectResult != NativeMethods.SOCKET_ERROR ) {
				// The using block frees the translator's native address buffer as soon as bind
				// returns or throws.
				using ( addrTranslator = new AddressTranslator( endPoint ) ) {
					result = NativeMethods.bind( m_hSocket, addrTranslator.Address, addrTranslator.Length );
					if ( result == NativeMethods.SOCKET_ERROR ) {
						// Error 10048 selects the "Port in use" text. Any other failure names the
						// port, for example "Failed to bind socket to port 80" followed by the
						// code.
						if( NativeMethods.GetLastError() == 10048 ) {
							throw new SocketException( "Port in use", NativeMethods.WSAGetLastError() );
						} else {
							throw new SocketException( string.Format( "Failed to bind socket to port {0}", endPoint.Port ), NativeMethods.WSAGetLastError() );
						}
					}
				}

				if( NativeMethods.listen( m_hSocket, 0 ) == NativeMethods.SOCKET_ERROR ) {
					throw new SocketException( "Failed to start listening", NativeMethods.WSAGetLastError() );
				}

				// The thread starts only after bind and listen succeed. Any earlier failure throws
				// with no thread running and leaves m_hSocket for Dispose to close.
				m_listeningThread = new Thread( ListenThreadProc );
				m_listeningThread.Start();
				GC.KeepAlive( this );
			} else {
				throw new SocketException( "Failed to select socket events", NativeMethods.WSAGetLastError() );
			}
		} else {
			throw new SocketException( "Failed to create socket", NativeMethods.WSAGetLastError() );
		}
	}

	protected override void CleanUp () {
		if( m_listeningThread != null ) {
			// The die event is set only when a thread exists to consume it, then the thread is
			// joined before the base detaches and closes the socket event.
			m_dieEvent.Set();
			Thread listeningThread = m_listeningThread;
			if( listeningThread != null ) {
				listeningThread.Join();
				m_listeningThread = null;
			}
		}
		base.CleanUp();
	}

	IListeningSocketNotifications m_sink;
	Thread m_listeningThread;
	string m_threadName;
	AutoResetEvent m_dieEvent;
}
}

namespace DordaVio.Sockets {
public partial class UdpSocket : DordaVio.Sockets.BaseSocket {
	public UdpSocket (
		 ISocketNotifications sink
		,System.Int32 millisecondsTimeout
		,System.String threadName
		) {
		try {
			if( string.IsNullOrEmpty( threadName ) ) {
				throw new System.ArgumentException( "The thread name is invalid." );
			}
			m_sink = sink;
			m_dieEvent = new ManualResetEvent( false );
			m_writingEvent = new AutoResetEvent( false );
			m_timeout = millisecondsTimeout;
			m_threadName = threadName;
		} catch {
			Dispose( true );
			throw;
		}
	}

	public void Initialize ( 
		 System.Net.IPEndPoint localEndPoint
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean shareSocket
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean isBroadcast
		,System.Int32 receiveBufferSize
		) {
		// The shorter Initialize overloads fill in defaults: -1 for the receive buffer size, and
		// for the one-argument form, sharing off and broadcast on.
		InitializeSocket( localEndPoint, shareSocket, isBroadcast, false, null, receiveBufferSize );
	}

	public void Initialize ( 
		 System.Net.IPEndPoint localEndPoint
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean shareSocket
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean isBroadcast
		) {
		InitializeSocket( localEndPoint, shareSocket, isBroadcast, false, null, -1 );
	}

	public void Initialize (
		 System.Net.IPEndPoint localEndPoint
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean shareSocket
		) {
		InitializeSocket( localEndPoint, shareSocket, true, false, null, -1 );
	}

	public void Initialize ( 
		 System.Net.IPEndPoint localEndPoint
		) {
		InitializeSocket( localEndPoint, false, true, false, null, -1 );
	}

	public void InitializeMulticast ( 
		 System.Net.IPEndPoint localEndPoint
		,System.Net.IPEndPoint multicastEndPoint
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean shareSocket
		,System.Int32 receiveBufferSize
		) {
		// The multicast overloads always pass broadcast off and multicast on, together with the
		// group endpoint; the shortest one also turns sharing off.
		InitializeSocket( localEndPoint, shareSocket, false, true, multicastEndPoint, receiveBufferSize );
	}

	public void InitializeMulticast ( 
		 System.Net.IPEndPoint localEndPoint
		,System.Net.IPEndPoint multicastEndPoint
		,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] System.Boolean shareSocket
		) {
		InitializeSocket( 
			 localEndPoint
			,shareSocket
			,false
			,true
			,multicastEndPoint
			,-1
			);
	}

	public void InitializeMulticast (
		 System.Net.IPEndPoint localEndPoint
		,System.Net.IPEndPoint multicastEndPoint
		) {
		InitializeSocket( 
			 localEndPoint
			,false
			,false
			,true
			,multicastEndPoint
			,-1
			);
	}

	public void StartWriting ()
	{
		m_writingEvent.Set();
	}

	public void SetTimeout ( 
		 System.Int32 millisecondsTimeout
		) {
		// Nothing happens for an unchanged value. A new value is stored and then the socket event
		// is set, so a thread waiting on that event wakes.
		if( millisecondsTimeout != m_timeout ) {
			m_timeout = millisecondsTimeout;
			m_socketEvent.Set();
		}
	}

	protected override void CleanUp () {
		if( m_dieEvent != null ) {
			m_dieEvent.Set();
		}
		if( m_thread != null ) {
			m_thread.Join();
			m_thread = null;
		}
		base.CleanUp();
	}

#region ISocketNotifications notifications
	void NotifyConnect ( 
		System.Object state
		) {
		// Same guard as in Socket: once the manual-reset die event is set, the sink is no longer
		// called.
		if( !m_dieEvent.WaitOne( 0 ) ) {
			m_sink.OnConnect( this );
		}
	}

	void NotifyConnectFailed ( 
		 System.Object state
		) {
		if( !m_dieEvent.WaitOne( 0 ) ) {
			m_sink.OnConnectFailed( this, (SocketException)state );
		}
	}

	void NotifyDisconnect ( 
		System.Object state
		) {
		if( !m_dieEvent.WaitOne( 0 ) ) {
			m_sink.OnDisconnect( this );
		}
	}
#endregion

	ISocketNotifications m_sink;
	string m_threadName;
	Thread m_thread;
	enum EventType {
		 Die
		,Socket
		,Write
	}
	ManualResetEvent m_dieEvent;
	AutoResetEvent m_writingEvent;
	System.Int32 m_timeout;
}
}

namespace DordaVio.Sockets {
public sealed partial class Routing {
/// <summary>
/// The private constructor prevents instances; the class is used only through static members.
/// </summary>
Routing() {
}

[return: MarshalAs(UnmanagedType.U1)]
public static bool GetLocalAddressForDestination (
	 System.Net.IPAddress destination
	,out System.Net.IPAddress localAddress
	) {
	System.Net.IPAddress unused;
	// Calls the three-argument overload and discards its third output.
	return GetLocalAddressForDestination( destination, out localAddress, out unused );
}

private static Int32 s_icmpEchoTimeout = 10;
}
}

namespace DordaVio.Sockets {
public sealed partial class EthernetAdapter {
/// <summary>
/// The private constructor leaves only static use.
/// </summary>
EthernetAdapter () {
}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool GetLocalAddressForDestination (
		 System.Net.IPAddress destination
		,out System.Net.IPAddress localAddress
		) {
		System.Net.IPAddress unused;
		return GetLocalAddressForDestination( destination, out localAddress, out unused );
	}

}
}

namespace DordaVio.Sockets {
public sealed class IcmpEcho : System.IDisposable {
	unsafe CIcmpEchoInternal* m_pInternal;
	public unsafe IcmpEcho ()
	{
		// If _Init throws, the raw block is deleted before rethrowing. A null allocation leaves
		// m_pInternal null, and Send then throws ObjectDisposedException.
		CIcmpEchoInternal* ptr = (CIcmpEchoInternal*)NativeMethods.New( 72 );
		try {
			m_pInternal = ptr != null ? ptr->_Init() : null;
		}
		catch {
			NativeMethods.Delete( ptr );
			throw;
		}
		GC.KeepAlive( this );
	}

	~IcmpEcho () {
		CleanupUnmanaged();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe System.Boolean Send (
		 System.Net.IPAddress source
		,System.Net.IPAddress destination
		,System.Int32 timeout
		) {
		if ( source == null ) {
			throw new System.ArgumentNullException( "source" );
		}
		if ( destination == null ) {
			throw new System.ArgumentNullException( "destination" );
		}
		if ( m_pInternal == null ) {
			throw new System.ObjectDisposedException( null );
		}

		// IPAddress.Address works only for IPv4 addresses, and an IPv6 argument throws there. A
		// negative timeout is clamped, so -5 is sent as 0.
		System.Boolean returnValue = m_pInternal->Send( 
			 (System.UInt32)source.Address
			,(System.UInt32)destination.Address
			,(System.UInt32)(timeout >= 0 ? timeout : 0)
			);
		GC.KeepAlive( this );
		return returnValue;
	}

	/// <summary>
	/// The pointer is copied, the native object is cleaned up and deleted, and the field is nulled,
	/// so a repeated call does nothing.
	/// </summary>
	private unsafe void CleanupUnmanaged () {
		CIcmpEchoInternal* tmp = m_pInternal;
		if( tmp != null ) {
			tmp->cleanUp();
			NativeMethods.Delete( tmp );
			m_pInternal = null;
		} 
		GC.KeepAlive( this );
	}

	[HandleProcessCorruptedStateExceptions]
	protected void Dispose ( 
		[MarshalAs(UnmanagedType.U1)] System.Boolean disposing
		) {
		// Both branches free only the native object, since this class holds nothing managed that
		// needs release.
		if( disposing ) {
			CleanupUnmanaged();
		} else {
			CleanupUnmanaged();
		}
	}

	public void Dispose () {
		Dispose( true );
		GC.SuppressFinalize( this );
	}

}
}

namespace DordaVio.Sockets {
	public sealed class IcmpEchoAuto : System.IDisposable {
		unsafe CIcmpEchoInternal* m_pInternal;
		System.Collections.Generic.List<System.Net.IPAddress> m_destinations;
		object m_lock;

		public unsafe IcmpEchoAuto (
			 System.Collections.Generic.IEnumerable<System.Net.IPAddress> destinations
		) 
		{
			if ( destinations == null ) {
				throw new System.ArgumentNullException( "destinations" );
			}
			CIcmpEchoInternal* ptr = (CIcmpEchoInternal*)NativeMethods.New( 72 );
			try {
				m_pInternal = ptr != null ? ptr->_Init() : null;
			} catch { NativeMethods.Delete( ptr ); throw; }
			m_lock = new object();
			// The destinations are copied into a private list, so later changes to the caller's
			// sequence have no effect.
			m_destinations = new System.Collections.Generic.List<System.Net.IPAddress>( destinations );
			// The static event holds a reference to this object, so it stays reachable and
			// unfinalized until Shutdown unsubscribes.
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
			GC.KeepAlive( this );
		}

		~IcmpEchoAuto () {
			CleanupUnmanaged();
		}

		/// <summary>
		/// Unsubscribing first stops new handler calls. Taking the lock then waits for any running
		/// handler to finish before the native object is freed.
		/// </summary>
		void Shutdown () {
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
			lock ( m_lock ) {
				CleanupUnmanaged();
			}
		}

		/// <summary>
		/// Under the lock, each destination gets a local address from EthernetAdapter, falling back
		/// to Routing, and receives an echo with timeout 0. Destinations with no local address are
		/// skipped, and nothing is sent after cleanup has nulled the pointer.
		/// </summary>
		unsafe void NetworkChange_NetworkAddressChanged (object sender, System.EventArgs e) {
			lock (m_lock) {
				if (m_pInternal != null) {
					foreach (var dst in m_destinations) {
						System.Net.IPAddress localAddress;
						System.Net.IPAddress unusedAddress = null;
						if (EthernetAdapter.GetLocalAddressForDestination(dst, out localAddress, out unusedAddress)

						|| Routing.GetLocalAddressForDestination(dst, out localAddress)) {
							m_pInternal->Send( 
								 (System.UInt32)localAddress.Address
								,(System.UInt32)dst.Address
								, 0
								);
						}
					}
				}
			}
			GC.KeepAlive( this );
		}

		unsafe void CleanupUnmanaged() {
			CIcmpEchoInternal* tmp = m_pInternal;
			if ( tmp != null ) {
				tmp->cleanUp();
				NativeMethods.Delete( tmp );
				m_pInternal = null;
			}
			GC.KeepAlive( this );
		}

		[HandleProcessCorruptedStateExceptions]
		protected void Dispose( 
			[MarshalAs(UnmanagedType.U1)] System.Boolean disposing
		) {
			if( disposing ) {
				Shutdown();
			} else {
				// The finalizer path skips unsubscribing and locking and frees only the native
				// object.
				CleanupUnmanaged();
			}
		}

		public void Dispose () {
			Dispose( true );
			GC.SuppressFinalize( this );
		}
	}
}

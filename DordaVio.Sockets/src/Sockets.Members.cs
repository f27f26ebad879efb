using System;
using System.Net;
using System.Threading;

namespace DordaVio.Sockets {
internal partial class AddressTranslator {
	private unsafe void SetupFromEndPoint (
		 IPEndPoint endPoint
		) {
		if( endPoint == null ) {
			throw new ArgumentNullException( "endPoint" );
		}
		SocketAddress address = endPoint.Serialize();
		m_pBuffer = (byte*)NativeMethods.Malloc( address.Size );
		for( int i = 0; i < address.Size; ++i ) {
			m_pBuffer[i] = address[i];
		}
		m_nBufferLength = address.Size;
	}

	/// <summary>The end point that a sockaddr of the given length holds.</summary>
	internal static unsafe IPEndPoint ToEndPoint (
		 sockaddr* address
		,Int32 length
		) {
		var family = (System.Net.Sockets.AddressFamily)address->sa_family;
		var socketAddress = new SocketAddress( family, length );
		byte* bytes = (byte*)address;
		for( int i = 2; i < length; ++i ) {
			socketAddress[i] = bytes[i];
		}
		IPAddress any = family == System.Net.Sockets.AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
		return (IPEndPoint)new IPEndPoint( any, 0 ).Create( socketAddress );
	}
}

public partial class BaseSocket {
	protected BaseSocket () {
		m_hSocket = ulong.MaxValue;
		m_socketEvent = new AutoResetEvent( false );
		m_cleanUpSockets = NativeMethods.WSAStartup() == 0;
	}

	public unsafe IPEndPoint LocalEndPoint {
		get {
			byte* address = stackalloc byte[128];
			Int32 length = 128;
			if( NativeMethods.getsockname( m_hSocket, (sockaddr*)address, &length ) == NativeMethods.SOCKET_ERROR ) {
				throw new SocketException( "Failed to get the local end point", NativeMethods.WSAGetLastError() );
			}
			return AddressTranslator.ToEndPoint( (sockaddr*)address, length );
		}
	}

	/// <summary>Takes the network events recorded for the socket.</summary>
	internal unsafe Int32 TakeNetworkEvents (
		 out WSANETWORKEVENTS events
		) {
		WSANETWORKEVENTS taken;
		NativeMethods.WSAEnumNetworkEvents( m_hSocket, m_socketEvent.Handle.ToPointer(), &taken );
		events = taken;
		return taken.lNetworkEvents;
	}

	internal unsafe void SelectEvents (
		 Int32 networkEvents
		) {
		if( NativeMethods.WSAEventSelect( m_hSocket, m_socketEvent.Handle.ToPointer(), networkEvents ) == NativeMethods.SOCKET_ERROR ) {
			throw new SocketException( "Failed to select socket events", NativeMethods.WSAGetLastError() );
		}
	}

	internal unsafe void Bind (
		 IPEndPoint endPoint
		) {
		using( var address = new AddressTranslator( endPoint ) ) {
			if( NativeMethods.bind( m_hSocket, address.Address, address.Length ) == NativeMethods.SOCKET_ERROR ) {
				throw new SocketException( string.Format( "Failed to bind socket to port {0}", endPoint.Port ), NativeMethods.WSAGetLastError() );
			}
		}
	}

	/// <summary>
	/// Runs a connection notification on a thread-pool thread and waits until it has run or the socket is
	/// being shut down, so the notifications keep their order and the owner may dispose the socket from it.
	/// </summary>
	internal static void Post (
		 WaitCallback notification
		,object state
		,WaitHandle dieEvent
		) {
		var done = new ManualResetEvent( false );
		ThreadPool.QueueUserWorkItem( s => {
			try {
				notification( s );
			} finally {
				done.Set();
			}
		}, state );
		WaitHandle.WaitAny( new[] { done, dieEvent } );
	}
}

public partial class Socket {
	public Socket (
		 ISocketNotifications sink
		) : this( sink, Timeout.Infinite ) {
	}

	private bool m_isConnected;

	public unsafe Int32 Read (
		 byte* buffer
		,Int32 offset
		,Int32 count
		) {
		Int32 result = NativeMethods.recv( m_hSocket, buffer + offset, count, 0 );
		if( result == NativeMethods.SOCKET_ERROR ) {
			Int32 error = NativeMethods.WSAGetLastError();
			if( error != NativeMethods.WSAEWOULDBLOCK ) {
				throw new SocketException( "Failed to read from socket", error );
			}
		}
		return result;
	}

	/// <summary>Returns the count written, or -1 when the socket cannot take more now (OnWrite follows when it can).</summary>
	public unsafe Int32 Write (
		 byte* buffer
		,Int32 offset
		,Int32 count
		) {
		Int32 result = NativeMethods.send( m_hSocket, buffer + offset, count, 0 );
		if( result == NativeMethods.SOCKET_ERROR ) {
			Int32 error = NativeMethods.WSAGetLastError();
			if( error != NativeMethods.WSAEWOULDBLOCK ) {
				throw new SocketException( "Failed to write to socket", error );
			}
		}
		return result;
	}

	private unsafe void ConnectSocket (
		 IPEndPoint remoteEndPoint
		,IPAddress localAddress
		) {
		if( remoteEndPoint == null ) {
			throw new ArgumentNullException( "remoteEndPoint" );
		}
		if( localAddress == null ) {
			throw new ArgumentNullException( "localAddress" );
		}
		m_hSocket = NativeMethods.socket( (Int32)remoteEndPoint.AddressFamily, 1, 6 );
		if( m_hSocket == ulong.MaxValue ) {
			throw new SocketException( "Failed to create socket", NativeMethods.WSAGetLastError() );
		}
		SelectEvents( NativeMethods.FD_READ | NativeMethods.FD_WRITE | NativeMethods.FD_CONNECT | NativeMethods.FD_CLOSE );
		Bind( new IPEndPoint( localAddress, 0 ) );
		using( var address = new AddressTranslator( remoteEndPoint ) ) {
			if( NativeMethods.connect( m_hSocket, address.Address, address.Length ) == NativeMethods.SOCKET_ERROR
				&& NativeMethods.WSAGetLastError() != NativeMethods.WSAEWOULDBLOCK ) {
				throw new SocketException( "Failed to connect socket", NativeMethods.WSAGetLastError() );
			}
		}
	}

	/// <summary>Takes over a connection accepted by a listening socket.</summary>
	internal void Attach (
		 ulong hSocket
		) {
		m_hSocket = hSocket;
		m_isConnected = true;
		SelectEvents( NativeMethods.FD_READ | NativeMethods.FD_WRITE | NativeMethods.FD_CLOSE );
		m_thread = new Thread( ThreadProc );
		m_thread.Start();
	}

	private unsafe void ThreadProc () {
		Thread.CurrentThread.Name = m_threadName;
		if( m_isConnected ) {
			Post( NotifyConnect, null, m_dieEvent );
		}
		var handles = new WaitHandle[] { m_dieEvent, m_socketEvent, m_writingEvent };
		while( true ) {
			Int32 index = WaitHandle.WaitAny( handles, m_timeout );
			if( index == WaitHandle.WaitTimeout ) {
				m_sink.OnTimeout( this );
				continue;
			}
			switch( (EventType)index ) {
				case EventType.Die:
					return;
				case EventType.Write:
					if( m_isConnected ) {
						m_sink.OnWrite( this );
					}
					break;
				case EventType.Socket:
					WSANETWORKEVENTS events;
					Int32 occurred = TakeNetworkEvents( out events );
					if( ( occurred & NativeMethods.FD_CONNECT ) != 0 ) {
						Int32 error = events.iErrorCode[NativeMethods.FD_CONNECT_BIT];
						if( error != 0 ) {
							Post( NotifyConnectFailed, new SocketException( "Failed to connect socket", error ), m_dieEvent );
							return;
						}
						m_isConnected = true;
						Post( NotifyConnect, null, m_dieEvent );
					}
					if( ( occurred & NativeMethods.FD_READ ) != 0 ) {
						m_sink.OnRead( this );
					}
					if( ( occurred & NativeMethods.FD_WRITE ) != 0 ) {
						m_sink.OnWrite( this );
					}
					if( ( occurred & NativeMethods.FD_CLOSE ) != 0 ) {
						Post( NotifyDisconnect, null, m_dieEvent );
						return;
					}
					break;
			}
		}
	}
}

public partial class ListeningSocket {
	public Socket Accept (
		 ISocketNotifications sink
		) {
		return Accept( new Socket( sink ) );
	}

	public Socket Accept (
		 ISocketNotifications sink
		,Int32 millisecondsTimeout
		) {
		return Accept( new Socket( sink, millisecondsTimeout ) );
	}

	public Socket Accept (
		 ISocketNotifications sink
		,Int32 millisecondsTimeout
		,System.String threadName
		) {
		return Accept( new Socket( sink, millisecondsTimeout, threadName ) );
	}

	private unsafe Socket Accept (
		 Socket socket
		) {
		ulong hSocket = NativeMethods.accept( m_hSocket, null, null );
		if( hSocket == ulong.MaxValue ) {
			Int32 error = NativeMethods.WSAGetLastError();
			socket.Dispose();
			throw new SocketException( "Failed to accept connection", error );
		}
		socket.Attach( hSocket );
		return socket;
	}

	private void ListenThreadProc () {
		Thread.CurrentThread.Name = m_threadName;
		var handles = new WaitHandle[] { m_dieEvent, m_socketEvent };
		while( WaitHandle.WaitAny( handles ) != 0 ) {
			WSANETWORKEVENTS events;
			if( ( TakeNetworkEvents( out events ) & NativeMethods.FD_ACCEPT ) != 0 ) {
				m_sink.OnAccept( this );
			}
		}
	}
}

public partial class UdpSocket {
	/// <summary>Reads one datagram; returns -1 when none waits.</summary>
	public unsafe Int32 Read (
		 byte* buffer
		,Int32 offset
		,Int32 count
		,out IPEndPoint remoteEndPoint
		) {
		byte* address = stackalloc byte[128];
		Int32 length = 128;
		Int32 result = NativeMethods.recvfrom( m_hSocket, buffer + offset, count, 0, (sockaddr*)address, &length );
		if( result == NativeMethods.SOCKET_ERROR ) {
			Int32 error = NativeMethods.WSAGetLastError();
			if( error != NativeMethods.WSAEWOULDBLOCK ) {
				throw new SocketException( "Failed to read from socket", error );
			}
			remoteEndPoint = null;
			return result;
		}
		remoteEndPoint = AddressTranslator.ToEndPoint( (sockaddr*)address, length );
		return result;
	}

	public unsafe Int32 Write (
		 byte* buffer
		,Int32 offset
		,Int32 count
		,IPEndPoint remoteEndPoint
		) {
		if( remoteEndPoint == null ) {
			throw new ArgumentNullException( "remoteEndPoint" );
		}
		Int32 result;
		using( var address = new AddressTranslator( remoteEndPoint ) ) {
			result = NativeMethods.sendto( m_hSocket, buffer + offset, count, 0, address.Address, address.Length );
		}
		if( result == NativeMethods.SOCKET_ERROR ) {
			Int32 error = NativeMethods.WSAGetLastError();
			if( error != NativeMethods.WSAEWOULDBLOCK ) {
				throw new SocketException( "Failed to write to socket", error );
			}
		}
		return result;
	}

	private unsafe void InitializeSocket (
		 IPEndPoint localEndPoint
		,bool shareSocket
		,bool isBroadcast
		,bool isMulticast
		,IPEndPoint multicastEndPoint
		,Int32 receiveBufferSize
		) {
		if( localEndPoint == null ) {
			throw new ArgumentNullException( "localEndPoint" );
		}
		m_hSocket = NativeMethods.socket( (Int32)localEndPoint.AddressFamily, 2, 17 );
		if( m_hSocket == ulong.MaxValue ) {
			throw new SocketException( "Failed to create socket", NativeMethods.WSAGetLastError() );
		}
		// SOL_SOCKET options: SO_REUSEADDR, SO_BROADCAST, SO_RCVBUF.
		if( shareSocket ) {
			SetOption( 0xffff, 0x0004, 1 );
		}
		if( isBroadcast ) {
			SetOption( 0xffff, 0x0020, 1 );
		}
		if( receiveBufferSize > 0 ) {
			SetOption( 0xffff, 0x1002, receiveBufferSize );
		}
		Bind( localEndPoint );
		if( isMulticast ) {
			if( multicastEndPoint == null ) {
				throw new ArgumentNullException( "multicastEndPoint" );
			}
			// IP_ADD_MEMBERSHIP with an ip_mreq: the group, then the local interface.
			byte* request = stackalloc byte[8];
			byte[] group = multicastEndPoint.Address.GetAddressBytes();
			byte[] local = localEndPoint.Address.GetAddressBytes();
			for( int i = 0; i < 4; ++i ) {
				request[i] = group[i];
				request[4 + i] = local[i];
			}
			if( NativeMethods.setsockopt( m_hSocket, 0, 12, request, 8 ) == NativeMethods.SOCKET_ERROR ) {
				throw new SocketException( "Failed to join the multicast group", NativeMethods.WSAGetLastError() );
			}
		}
		SelectEvents( NativeMethods.FD_READ | NativeMethods.FD_WRITE );
		m_thread = new Thread( ThreadProc );
		m_thread.Start();
	}

	private unsafe void SetOption (
		 Int32 level
		,Int32 option
		,Int32 value
		) {
		if( NativeMethods.setsockopt( m_hSocket, level, option, (byte*)&value, sizeof( Int32 ) ) == NativeMethods.SOCKET_ERROR ) {
			throw new SocketException( "Failed to set socket option", NativeMethods.WSAGetLastError() );
		}
	}

	private void ThreadProc () {
		Thread.CurrentThread.Name = m_threadName;
		var handles = new WaitHandle[] { m_dieEvent, m_socketEvent, m_writingEvent };
		while( true ) {
			// The timeout is read on every pass: SetTimeout signals the socket event to bring a new one in.
			Int32 index = WaitHandle.WaitAny( handles, m_timeout );
			if( index == WaitHandle.WaitTimeout ) {
				m_sink.OnTimeout( this );
				continue;
			}
			switch( (EventType)index ) {
				case EventType.Die:
					return;
				case EventType.Write:
					m_sink.OnWrite( this );
					break;
				case EventType.Socket:
					WSANETWORKEVENTS events;
					Int32 occurred = TakeNetworkEvents( out events );
					if( ( occurred & NativeMethods.FD_READ ) != 0 ) {
						m_sink.OnRead( this );
					}
					if( ( occurred & NativeMethods.FD_WRITE ) != 0 ) {
						m_sink.OnWrite( this );
					}
					break;
			}
		}
	}
}
}

// A stand-in for the native side of the DordaVio.Sockets mixed-mode assembly: the Winsock (ws2_32) calls,
// kernel32's GetLastError and the C runtime's new/delete/malloc/free that its C++/CLI code called. That
// native part was not shipped and Winsock does not exist on Linux, so the same work is done here in managed
// code over System.Net.Sockets. A socket handle is a number into a table of System.Net.Sockets.Socket
// objects. WSAEventSelect's network events are found by one background thread that polls the registered
// sockets (Socket.Select) and signals each socket's event object, following Winsock's re-enabling rules:
// FD_READ again after recv/recvfrom, FD_ACCEPT after accept, FD_WRITE after a send that would block,
// FD_CONNECT and FD_CLOSE once. Compiled into DordaVio.Sockets (019) by a link in its project.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using NetSocket = System.Net.Sockets.Socket;
using NetSocketException = System.Net.Sockets.SocketException;

namespace DordaVio.Sockets {
[StructLayout( LayoutKind.Sequential )]
internal unsafe struct sockaddr {
	public ushort sa_family;
	public fixed byte sa_data[14];
}

[StructLayout( LayoutKind.Sequential )]
internal unsafe struct WSANETWORKEVENTS {
	public int lNetworkEvents;
	public fixed int iErrorCode[10];
}

internal static unsafe class NativeMethods {
	public const int FD_READ = 0x01;
	public const int FD_WRITE = 0x02;
	public const int FD_ACCEPT = 0x08;
	public const int FD_CONNECT = 0x10;
	public const int FD_CLOSE = 0x20;
	public const int FD_READ_BIT = 0;
	public const int FD_WRITE_BIT = 1;
	public const int FD_ACCEPT_BIT = 3;
	public const int FD_CONNECT_BIT = 4;
	public const int FD_CLOSE_BIT = 5;
	public const int SOCKET_ERROR = -1;
	public const ulong INVALID_SOCKET = ulong.MaxValue;
	public const int WSAEWOULDBLOCK = 10035;
	const int WSAEFAULT = 10014;
	const int WSAENOTSOCK = 10038;
	const int IPPROTO_IP = 0;
	const int IP_ADD_MEMBERSHIP = 12;
	const int IP_DROP_MEMBERSHIP = 13;

	sealed class Entry {
		public NetSocket Socket;
		/// <summary>The event object given to WSAEventSelect, or null.</summary>
		public EventWaitHandle Event;
		public int Mask;
		/// <summary>The selected events that may be recorded next.</summary>
		public int Armed;
		/// <summary>The events recorded since the last WSAEnumNetworkEvents.</summary>
		public int Occurred;
		public readonly int[] Errors = new int[10];
		public bool Listening;
		/// <summary>A connected stream socket or a bound datagram socket.</summary>
		public bool Open;
	}

	static readonly object s_lock = new object();
	static readonly Dictionary<ulong, Entry> s_sockets = new Dictionary<ulong, Entry>();
	static ulong s_nextHandle = 1;
	static Thread s_monitor;
	static NetSocket s_wakeSocket;
	static EndPoint s_wakeEndPoint;
	[ThreadStatic]
	static int s_lastError;

#region memory
	public static void* New ( int size ) {
		byte* memory = (byte*)Marshal.AllocHGlobal( size ).ToPointer();
		for( int i = 0; i < size; ++i ) {
			memory[i] = 0;
		}
		return memory;
	}

	public static void Delete ( void* memory ) {
		Free( memory );
	}

	public static void* Malloc ( int size ) {
		return Marshal.AllocHGlobal( size ).ToPointer();
	}

	public static void Free ( void* memory ) {
		if( memory != null ) {
			Marshal.FreeHGlobal( (IntPtr)memory );
		}
	}
#endregion

#region errors
	public static int GetLastError () {
		return s_lastError;
	}

	public static int WSAGetLastError () {
		return s_lastError;
	}

	static int Fail ( int error ) {
		s_lastError = error;
		return SOCKET_ERROR;
	}

	static int Fail ( NetSocketException exception ) {
		return Fail( (int)exception.SocketErrorCode );
	}
#endregion

	/// <summary>Managed sockets need no start-up; kept so the callers' start-up/clean-up pairing stands.</summary>
	public static int WSAStartup () {
		return 0;
	}

	public static int WSACleanup () {
		return 0;
	}

	public static ulong socket ( int af, int type, int protocol ) {
		NetSocket socket;
		try {
			socket = new NetSocket( (System.Net.Sockets.AddressFamily)af, (System.Net.Sockets.SocketType)type, (System.Net.Sockets.ProtocolType)protocol );
		} catch( NetSocketException exception ) {
			Fail( exception );
			return INVALID_SOCKET;
		}
		return Add( socket, false );
	}

	public static int closesocket ( ulong s ) {
		Entry entry;
		lock( s_lock ) {
			if( !s_sockets.TryGetValue( s, out entry ) ) {
				return Fail( WSAENOTSOCK );
			}
			s_sockets.Remove( s );
			DetachEvent( entry );
		}
		entry.Socket.Close();
		Wake();
		return 0;
	}

	public static int bind ( ulong s, sockaddr* name, int namelen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		try {
			entry.Socket.Bind( AddressTranslator.ToEndPoint( name, namelen ) );
		} catch( NetSocketException exception ) {
			return Fail( exception );
		}
		if( entry.Socket.SocketType == System.Net.Sockets.SocketType.Dgram ) {
			lock( s_lock ) {
				entry.Open = true;
			}
			Wake();
		}
		return 0;
	}

	public static int listen ( ulong s, int backlog ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		try {
			entry.Socket.Listen( backlog );
		} catch( NetSocketException exception ) {
			return Fail( exception );
		}
		lock( s_lock ) {
			entry.Listening = true;
		}
		Wake();
		return 0;
	}

	/// <summary>Starts the connection and returns WSAEWOULDBLOCK: its outcome is recorded as FD_CONNECT.</summary>
	public static int connect ( ulong s, sockaddr* name, int namelen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		try {
			entry.Socket.BeginConnect( AddressTranslator.ToEndPoint( name, namelen ), ConnectCompleted, entry );
		} catch( NetSocketException exception ) {
			lock( s_lock ) {
				Record( entry, FD_CONNECT_BIT, (int)exception.SocketErrorCode );
			}
		}
		return Fail( WSAEWOULDBLOCK );
	}

	static void ConnectCompleted ( IAsyncResult result ) {
		Entry entry = (Entry)result.AsyncState;
		int error = 0;
		try {
			entry.Socket.EndConnect( result );
		} catch( NetSocketException exception ) {
			error = (int)exception.SocketErrorCode;
		} catch( ObjectDisposedException ) {
			return;
		}
		lock( s_lock ) {
			Record( entry, FD_CONNECT_BIT, error );
			if( error == 0 ) {
				entry.Open = true;
				// Winsock reports a connected socket as writable.
				Record( entry, FD_WRITE_BIT, 0 );
			}
		}
		Wake();
	}

	public static ulong accept ( ulong s, sockaddr* addr, int* addrlen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			Fail( WSAENOTSOCK );
			return INVALID_SOCKET;
		}
		NetSocket accepted;
		try {
			accepted = entry.Socket.Accept();
		} catch( NetSocketException exception ) {
			Rearm( entry, FD_ACCEPT );
			Fail( exception );
			return INVALID_SOCKET;
		}
		Rearm( entry, FD_ACCEPT );
		if( addr != null && WriteAddress( accepted.RemoteEndPoint, addr, addrlen ) != 0 ) {
			accepted.Close();
			return INVALID_SOCKET;
		}
		return Add( accepted, true );
	}

	public static int getsockname ( ulong s, sockaddr* name, int* namelen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		EndPoint local;
		try {
			local = entry.Socket.LocalEndPoint;
		} catch( NetSocketException exception ) {
			return Fail( exception );
		}
		return WriteAddress( local, name, namelen );
	}

	/// <summary>Integer options, and IPv4 multicast membership (an ip_mreq).</summary>
	public static int setsockopt ( ulong s, int level, int optname, byte* optval, int optlen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		try {
			if( level == IPPROTO_IP && ( optname == IP_ADD_MEMBERSHIP || optname == IP_DROP_MEMBERSHIP ) ) {
				var group = new IPAddress( new[] { optval[0], optval[1], optval[2], optval[3] } );
				var localAddress = new IPAddress( new[] { optval[4], optval[5], optval[6], optval[7] } );
				entry.Socket.SetSocketOption( System.Net.Sockets.SocketOptionLevel.IP, (System.Net.Sockets.SocketOptionName)optname, new System.Net.Sockets.MulticastOption( group, localAddress ) );
			} else {
				entry.Socket.SetSocketOption( (System.Net.Sockets.SocketOptionLevel)level, (System.Net.Sockets.SocketOptionName)optname, *(int*)optval );
			}
		} catch( NetSocketException exception ) {
			return Fail( exception );
		}
		return 0;
	}

	public static int recv ( ulong s, byte* buf, int len, int flags ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		var data = new byte[len];
		System.Net.Sockets.SocketError error;
		int received = entry.Socket.Receive( data, 0, len, (System.Net.Sockets.SocketFlags)flags, out error );
		Rearm( entry, FD_READ );
		if( error != System.Net.Sockets.SocketError.Success ) {
			return Fail( (int)error );
		}
		Marshal.Copy( data, 0, (IntPtr)buf, received );
		return received;
	}

	public static int send ( ulong s, byte* buf, int len, int flags ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		var data = new byte[len];
		Marshal.Copy( (IntPtr)buf, data, 0, len );
		System.Net.Sockets.SocketError error;
		// The list form sends once, as send does; Mono's array form would retry until everything is sent.
		int sent = entry.Socket.Send( new[] { new ArraySegment<byte>( data ) }, (System.Net.Sockets.SocketFlags)flags, out error );
		if( error != System.Net.Sockets.SocketError.Success ) {
			if( (int)error == WSAEWOULDBLOCK ) {
				Rearm( entry, FD_WRITE );
			}
			return Fail( (int)error );
		}
		return sent;
	}

	public static int recvfrom ( ulong s, byte* buf, int len, int flags, sockaddr* from, int* fromlen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		var data = new byte[len];
		EndPoint remote = new IPEndPoint( entry.Socket.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0 );
		int received;
		try {
			received = entry.Socket.ReceiveFrom( data, 0, len, (System.Net.Sockets.SocketFlags)flags, ref remote );
		} catch( NetSocketException exception ) {
			Rearm( entry, FD_READ );
			return Fail( exception );
		}
		Rearm( entry, FD_READ );
		Marshal.Copy( data, 0, (IntPtr)buf, received );
		if( from != null && WriteAddress( remote, from, fromlen ) != 0 ) {
			return SOCKET_ERROR;
		}
		return received;
	}

	public static int sendto ( ulong s, byte* buf, int len, int flags, sockaddr* to, int tolen ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		var data = new byte[len];
		Marshal.Copy( (IntPtr)buf, data, 0, len );
		try {
			return entry.Socket.SendTo( data, 0, len, (System.Net.Sockets.SocketFlags)flags, AddressTranslator.ToEndPoint( to, tolen ) );
		} catch( NetSocketException exception ) {
			if( (int)exception.SocketErrorCode == WSAEWOULDBLOCK ) {
				Rearm( entry, FD_WRITE );
			}
			return Fail( exception );
		}
	}

	/// <summary>
	/// Associates the event object with the selected network events (a zero mask cancels it) and makes the
	/// socket non-blocking, as Winsock does.
	/// </summary>
	public static int WSAEventSelect ( ulong s, void* hEventObject, int lNetworkEvents ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		lock( s_lock ) {
			DetachEvent( entry );
			entry.Mask = lNetworkEvents;
			entry.Armed = lNetworkEvents & ( FD_READ | FD_ACCEPT | FD_CLOSE );
			entry.Occurred = 0;
			if( lNetworkEvents != 0 ) {
				var eventObject = new EventWaitHandle( false, EventResetMode.AutoReset );
				SafeWaitHandle own = eventObject.SafeWaitHandle;
				eventObject.SafeWaitHandle = new SafeWaitHandle( (IntPtr)hEventObject, false );
				own.Dispose();
				entry.Event = eventObject;
				entry.Socket.Blocking = false;
				StartMonitor();
			}
		}
		Wake();
		return 0;
	}

	/// <summary>Hands over the events recorded since the last call, and resets the event object.</summary>
	public static int WSAEnumNetworkEvents ( ulong s, void* hEventObject, WSANETWORKEVENTS* lpNetworkEvents ) {
		Entry entry = Find( s );
		if( entry == null ) {
			return Fail( WSAENOTSOCK );
		}
		lock( s_lock ) {
			lpNetworkEvents->lNetworkEvents = entry.Occurred;
			for( int bit = 0; bit < entry.Errors.Length; ++bit ) {
				lpNetworkEvents->iErrorCode[bit] = entry.Errors[bit];
			}
			entry.Occurred = 0;
			if( hEventObject != null && entry.Event != null ) {
				entry.Event.Reset();
			}
		}
		return 0;
	}

	static ulong Add ( NetSocket socket, bool open ) {
		lock( s_lock ) {
			ulong handle = s_nextHandle++;
			s_sockets.Add( handle, new Entry { Socket = socket, Open = open } );
			return handle;
		}
	}

	static Entry Find ( ulong s ) {
		lock( s_lock ) {
			Entry entry;
			return s_sockets.TryGetValue( s, out entry ) ? entry : null;
		}
	}

	static void DetachEvent ( Entry entry ) {
		if( entry.Event != null ) {
			// The wrapper does not own the handle: disposing it leaves the caller's event open.
			entry.Event.Dispose();
			entry.Event = null;
		}
	}

	static int WriteAddress ( EndPoint endPoint, sockaddr* name, int* namelen ) {
		System.Net.SocketAddress address = endPoint.Serialize();
		if( *namelen < address.Size ) {
			return Fail( WSAEFAULT );
		}
		byte* bytes = (byte*)name;
		for( int i = 0; i < address.Size; ++i ) {
			bytes[i] = address[i];
		}
		*namelen = address.Size;
		return 0;
	}

	/// <summary>Records a network event and signals the event object. Called under s_lock.</summary>
	static void Record ( Entry entry, int bit, int error ) {
		int flag = 1 << bit;
		if( ( entry.Mask & flag ) == 0 ) {
			return;
		}
		entry.Occurred |= flag;
		entry.Errors[bit] = error;
		entry.Armed &= ~flag;
		if( entry.Event != null ) {
			entry.Event.Set();
		}
	}

	static void Rearm ( Entry entry, int flag ) {
		lock( s_lock ) {
			if( ( entry.Mask & flag ) == 0 || ( entry.Armed & flag ) != 0 ) {
				return;
			}
			entry.Armed |= flag;
		}
		Wake();
	}

#region event monitor
	/// <summary>Called under s_lock.</summary>
	static void StartMonitor () {
		if( s_monitor != null ) {
			return;
		}
		s_wakeSocket = new NetSocket( System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp );
		s_wakeSocket.Bind( new IPEndPoint( IPAddress.Loopback, 0 ) );
		s_wakeEndPoint = s_wakeSocket.LocalEndPoint;
		s_monitor = new Thread( Monitor ) { IsBackground = true, Name = "Winsock stand-in event monitor" };
		s_monitor.Start();
	}

	/// <summary>Makes the monitor rebuild its lists of sockets to poll.</summary>
	static void Wake () {
		NetSocket wakeSocket;
		EndPoint wakeEndPoint;
		lock( s_lock ) {
			wakeSocket = s_wakeSocket;
			wakeEndPoint = s_wakeEndPoint;
		}
		if( wakeSocket != null ) {
			try {
				wakeSocket.SendTo( new byte[1], wakeEndPoint );
			} catch( ObjectDisposedException ) {
				// Finalizers closing sockets as the process ends, after the wake socket itself.
			}
		}
	}

	static void Monitor () {
		var drain = new byte[64];
		while( true ) {
			var owners = new Dictionary<NetSocket, Entry>();
			var readable = new List<NetSocket> { s_wakeSocket };
			var writable = new List<NetSocket>();
			lock( s_lock ) {
				foreach( Entry entry in s_sockets.Values ) {
					if( entry.Event == null ) {
						continue;
					}
					bool poll = false;
					if( entry.Listening ) {
						poll = ( entry.Armed & FD_ACCEPT ) != 0;
					} else if( entry.Open ) {
						// A stream socket stays readable after its close is seen, so it is polled no more.
						int wanted = entry.Socket.SocketType == System.Net.Sockets.SocketType.Stream ? FD_READ | FD_CLOSE : FD_READ;
						poll = ( entry.Armed & wanted ) == wanted;
						if( ( entry.Armed & FD_WRITE ) != 0 ) {
							writable.Add( entry.Socket );
							owners[entry.Socket] = entry;
						}
					}
					if( poll ) {
						readable.Add( entry.Socket );
						owners[entry.Socket] = entry;
					}
				}
			}
			try {
				NetSocket.Select( readable, writable.Count > 0 ? writable : null, null, 1000000 );
			} catch( Exception exception ) when( exception is NetSocketException || exception is ObjectDisposedException ) {
				// A socket was closed while polled: the lists are built again.
				Thread.Sleep( 1 );
				continue;
			}
			foreach( NetSocket socket in readable ) {
				if( socket == s_wakeSocket ) {
					while( s_wakeSocket.Available > 0 ) {
						s_wakeSocket.Receive( drain );
					}
				} else {
					OnReadable( owners[socket] );
				}
			}
			lock( s_lock ) {
				foreach( NetSocket socket in writable ) {
					Record( owners[socket], FD_WRITE_BIT, 0 );
				}
			}
		}
	}

	static void OnReadable ( Entry entry ) {
		int available = 0;
		int error = 0;
		try {
			if( !entry.Listening ) {
				available = entry.Socket.Available;
				if( available == 0 ) {
					// The owner's recv may have taken the data since Select: only the end of the stream or an error is a close.
					System.Net.Sockets.SocketError peekError;
					if( entry.Socket.Receive( new byte[1], 0, 1, System.Net.Sockets.SocketFlags.Peek, out peekError ) > 0 || peekError == System.Net.Sockets.SocketError.WouldBlock ) {
						return;
					}
					error = (int)peekError;
				}
			}
		} catch( Exception exception ) when( exception is NetSocketException || exception is ObjectDisposedException ) {
			return;
		}
		lock( s_lock ) {
			if( entry.Event == null ) {
				return;
			}
			if( entry.Listening ) {
				Record( entry, FD_ACCEPT_BIT, 0 );
			} else if( available > 0 || entry.Socket.SocketType != System.Net.Sockets.SocketType.Stream ) {
				Record( entry, FD_READ_BIT, 0 );
			} else {
				// Readable with nothing to read: the peer closed the connection (or reset it).
				Record( entry, FD_CLOSE_BIT, error );
			}
		}
	}
#endregion
}
}

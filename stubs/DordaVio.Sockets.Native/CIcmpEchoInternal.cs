// A stand-in for the native ICMP echo helper of the DordaVio.Sockets mixed-mode assembly (a C++ class that
// IcmpEcho and IcmpEchoAuto place in native memory; the native part was not shipped). It does the same work
// in managed code: an ICMP echo request from the given source address to the destination over a raw socket,
// then a wait of up to the timeout for the matching reply. Raw sockets need root or CAP_NET_RAW; without
// them it asks the system's ping through System.Net.NetworkInformation.Ping, which cannot choose the source.
// Compiled into DordaVio.Sockets (019) by a link in its project.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using NetSocket = System.Net.Sockets.Socket;

namespace DordaVio.Sockets {
[StructLayout( LayoutKind.Sequential )]
internal unsafe struct CIcmpEchoInternal {
	static int s_lastIdentifier = Process.GetCurrentProcess().Id;

	ushort m_identifier;
	ushort m_sequence;

	public CIcmpEchoInternal* _Init () {
		m_identifier = (ushort)Interlocked.Increment( ref s_lastIdentifier );
		m_sequence = 0;
		fixed( CIcmpEchoInternal* self = &this ) {
			return self;
		}
	}

	/// <summary>Each Send opens and closes its own socket, so nothing is held between calls.</summary>
	public void cleanUp () {
		m_identifier = 0;
	}

	/// <summary>Addresses as IPAddress.Address gives them (network byte order); the timeout in milliseconds.</summary>
	[return: MarshalAs( UnmanagedType.U1 )]
	public bool Send (
		 uint source
		,uint destination
		,uint timeout
		) {
		var from = new IPAddress( source );
		var to = new IPAddress( destination );
		ushort sequence = ++m_sequence;
		NetSocket socket;
		try {
			socket = new NetSocket( System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.Icmp );
		} catch( System.Net.Sockets.SocketException ) {
			using( var ping = new Ping() ) {
				try {
					return ping.Send( to, (int)Math.Min( timeout, int.MaxValue ) ).Status == IPStatus.Success;
				} catch( PingException ) {
					return false;
				}
			}
		}
		using( socket ) {
			try {
				socket.Bind( new IPEndPoint( from, 0 ) );
				socket.SendTo( EchoRequest( m_identifier, sequence ), new IPEndPoint( to, 0 ) );
				var reply = new byte[1500];
				Stopwatch elapsed = Stopwatch.StartNew();
				while( true ) {
					long remaining = Math.Max( 0, timeout - elapsed.ElapsedMilliseconds );
					if( !socket.Poll( (int)Math.Min( remaining * 1000, int.MaxValue ), System.Net.Sockets.SelectMode.SelectRead ) ) {
						return false;
					}
					EndPoint sender = new IPEndPoint( IPAddress.Any, 0 );
					int length = socket.ReceiveFrom( reply, ref sender );
					// A raw IPv4 socket gives the IP header first; the echo reply is ICMP type 0.
					int header = ( reply[0] & 0x0f ) * 4;
					if( length >= header + 8 && reply[header] == 0
						&& ( ( reply[header + 4] << 8 ) | reply[header + 5] ) == m_identifier
						&& ( ( reply[header + 6] << 8 ) | reply[header + 7] ) == sequence
						&& ( (IPEndPoint)sender ).Address.Equals( to ) ) {
						return true;
					}
				}
			} catch( System.Net.Sockets.SocketException ) {
				return false;
			}
		}
	}

	static byte[] EchoRequest (
		 ushort identifier
		,ushort sequence
		) {
		var packet = new byte[40];
		packet[0] = 8;
		packet[4] = (byte)( identifier >> 8 );
		packet[5] = (byte)identifier;
		packet[6] = (byte)( sequence >> 8 );
		packet[7] = (byte)sequence;
		for( int i = 8; i < packet.Length; ++i ) {
			packet[i] = (byte)( 'a' + ( i - 8 ) % 23 );
		}
		uint sum = 0;
		for( int i = 0; i < packet.Length; i += 2 ) {
			sum += (uint)( ( packet[i] << 8 ) | packet[i + 1] );
		}
		while( ( sum >> 16 ) != 0 ) {
			sum = ( sum & 0xffff ) + ( sum >> 16 );
		}
		ushort checksum = (ushort)~sum;
		packet[2] = (byte)( checksum >> 8 );
		packet[3] = (byte)checksum;
		return packet;
	}
}
}

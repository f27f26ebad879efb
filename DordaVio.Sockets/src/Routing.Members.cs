using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using NetSocket = System.Net.Sockets.Socket;

namespace DordaVio.Sockets {
public sealed partial class Routing {
	/// <summary>
	/// The local address that the system's routes use to reach the destination, and the next hop: the
	/// destination itself when it is on an attached subnet, else that interface's gateway (null if none).
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool GetLocalAddressForDestination (
		 IPAddress destination
		,out IPAddress localAddress
		,out IPAddress nextHop
		) {
		if( destination == null ) {
			throw new ArgumentNullException( "destination" );
		}
		localAddress = null;
		nextHop = null;
		using( var probe = new NetSocket( destination.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp ) ) {
			try {
				// Connecting a datagram socket sends nothing: the system only picks the route and the local address.
				probe.Connect( new IPEndPoint( destination, 9 ) );
			} catch( System.Net.Sockets.SocketException ) {
				return false;
			}
			localAddress = ( (IPEndPoint)probe.LocalEndPoint ).Address;
		}
		IPAddress local = localAddress;
		UnicastIPAddressInformation unicast;
		IPInterfaceProperties properties = EthernetAdapter.Find( u => u.Address.Equals( local ), out unicast );
		if( properties != null && EthernetAdapter.IsOnSubnet( unicast, destination ) ) {
			nextHop = destination;
		} else if( properties != null ) {
			foreach( GatewayIPAddressInformation gateway in properties.GatewayAddresses ) {
				if( gateway.Address.AddressFamily == destination.AddressFamily ) {
					nextHop = gateway.Address;
					break;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// The local address to reach the destination: the given one when an ICMP echo sent from it is
	/// answered, else the one the routes give.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool GetLocalAddressForDestinationUsingIcmpEcho (
		 IPAddress localAddress
		,IPAddress destination
		,out IPAddress actualLocalAddress
		) {
		using( var echo = new IcmpEcho() ) {
			if( echo.Send( localAddress, destination, s_icmpEchoTimeout ) ) {
				actualLocalAddress = localAddress;
				return true;
			}
		}
		return GetLocalAddressForDestination( destination, out actualLocalAddress );
	}
}

public sealed partial class EthernetAdapter {
	/// <summary>
	/// The address of the adapter whose IPv4 subnet holds the destination, and that subnet's mask. False when
	/// no adapter that is not down is on the destination's subnet.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool GetLocalAddressForDestination (
		 IPAddress destination
		,out IPAddress localAddress
		,out IPAddress subnetMask
		) {
		if( destination == null ) {
			throw new ArgumentNullException( "destination" );
		}
		UnicastIPAddressInformation unicast;
		if( Find( u => IsOnSubnet( u, destination ), out unicast ) == null ) {
			localAddress = null;
			subnetMask = null;
			return false;
		}
		localAddress = unicast.Address;
		subnetMask = unicast.IPv4Mask;
		return true;
	}

	internal static bool IsOnSubnet (
		 UnicastIPAddressInformation unicast
		,IPAddress destination
		) {
		if( unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
			|| destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
			|| unicast.IPv4Mask == null ) {
			return false;
		}
		byte[] address = unicast.Address.GetAddressBytes();
		byte[] mask = unicast.IPv4Mask.GetAddressBytes();
		byte[] other = destination.GetAddressBytes();
		for( int i = 0; i < 4; ++i ) {
			if( ( address[i] & mask[i] ) != ( other[i] & mask[i] ) ) {
				return false;
			}
		}
		return true;
	}

	/// <summary>The properties of the first adapter, not down, that has a matching address.</summary>
	internal static IPInterfaceProperties Find (
		 Func<UnicastIPAddressInformation, bool> match
		,out UnicastIPAddressInformation unicast
		) {
		foreach( NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces() ) {
			if( adapter.OperationalStatus == OperationalStatus.Down ) {
				continue;
			}
			IPInterfaceProperties properties = adapter.GetIPProperties();
			foreach( UnicastIPAddressInformation candidate in properties.UnicastAddresses ) {
				if( match( candidate ) ) {
					unicast = candidate;
					return properties;
				}
			}
		}
		unicast = null;
		return null;
	}
}
}

namespace DordaVio.Sockets {
/// <summary>
/// What a <see cref="Socket"/> or <see cref="UdpSocket"/> tells its owner. OnRead, OnWrite and OnTimeout
/// come on the socket's own thread; OnConnect, OnConnectFailed and OnDisconnect come on a thread-pool
/// thread (the socket's thread waits for them), so the owner may dispose the socket from them.
/// </summary>
public interface ISocketNotifications {
	void OnConnect ( object sender );

	/// <summary>A connection attempt failed, or the connection failed after it was made.</summary>
	void OnConnectFailed ( object sender, SocketException exception );

	void OnDisconnect ( object sender );

	/// <summary>Data waits to be read; Read returns a negative count once it is all read.</summary>
	void OnRead ( object sender );

	/// <summary>The socket can be written: after StartWriting, or when a write that would block can go on.</summary>
	void OnWrite ( object sender );

	/// <summary>Nothing happened on the socket for its timeout.</summary>
	void OnTimeout ( object sender );
}

/// <summary>What a <see cref="ListeningSocket"/> tells its owner, on the listening thread.</summary>
public interface IListeningSocketNotifications {
	/// <summary>A connection waits: the owner takes it with <see cref="ListeningSocket.Accept(ISocketNotifications)"/>.</summary>
	void OnAccept ( object sender );
}
}

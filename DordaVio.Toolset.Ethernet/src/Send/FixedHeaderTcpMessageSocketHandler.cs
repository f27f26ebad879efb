using System;
using System.Net;

using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Send
{
	/// <summary>
	/// Owns a TCP socket and has the capability to send TCP messages without needing to be asynchronous.
	/// This class is abstract and should be derived from and the <see cref="GetResponseSizeFromHeader(ByteReader)"/> and <see cref="DecodeResponse(ByteReader)"/> methods
	/// implemented to decode the head and response messages sent by the server.
	/// </summary>
	public abstract class FixedHeaderTcpMessageSocketHandler : Qualefen.Chp.Communication.FixedHeaderTcpMessageSocketHandler
	{
		/// <summary>
		/// Determines the response message size from reading the byte reader.
		/// </summary>
		/// <param name="reader">
		/// The reader.
		/// </param>
		/// <returns>
		/// The response message size.
		/// </returns>
		protected abstract int GetResponseSizeFromHeader(ByteReader reader);

		/// <summary>
		/// Decodes the response message from the reader.
		/// </summary>
		/// <param name="reader">
		/// The reader.
		/// </param>
		/// <returns>
		/// <c>true</c> if the response was decoded.
		/// </returns>
#pragma warning disable CA1822 // Mark members as static
		protected abstract bool DecodeResponse(ByteReader reader);
#pragma warning restore CA1822 // Mark members as static

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSocketHandler"/> class.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <param name="responseHeaderSize">
		/// The size of the response header, this must be greater or equal to 0.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		[Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
		protected FixedHeaderTcpMessageSocketHandler(IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize)
			: this(remoteEndPoint, sendOverhead, responseHeaderSize, false)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSocketHandler"/> class.
		/// </summary>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <param name="responseHeaderSize">
		/// The size of the response header, this must be greater or equal to 0.
		/// </param>
		/// <param name="isLittleEndian">
		/// Whether the device uses little-endian bytes instead of big-endian.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		protected FixedHeaderTcpMessageSocketHandler(IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize, bool isLittleEndian)
			: this(string.Empty, remoteEndPoint, sendOverhead, responseHeaderSize, isLittleEndian)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSocketHandler"/> class.
		/// </summary>
		/// <param name="deviceName">
		/// The name of the device the socket event listener will communicate with.
		/// </param>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <param name="responseHeaderSize">
		/// The size of the response header, this must be greater or equal to 0.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		[Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
		protected FixedHeaderTcpMessageSocketHandler(string deviceName, IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize)
			: this(deviceName, remoteEndPoint, sendOverhead, responseHeaderSize, false)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="FixedHeaderTcpMessageSocketHandler"/> class.
		/// </summary>
		/// <param name="deviceName">
		/// The name of the device the socket event listener will communicate with.
		/// </param>
		/// <param name="remoteEndPoint">
		/// The IP end point of the remote server to which to send.
		/// </param>
		/// <param name="sendOverhead">
		/// The bytes overhead in each message sent that don't need to be processed, this must be a positive integer.
		/// </param>
		/// <param name="responseHeaderSize">
		/// The size of the response header, this must be greater or equal to 0.
		/// </param>
		/// <param name="isLittleEndian">
		/// Whether the device uses little-endian bytes instead of big-endian.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="remoteEndPoint"/> is <c>null</c>.
		/// </exception>
		protected FixedHeaderTcpMessageSocketHandler(string deviceName, IPEndPoint remoteEndPoint, int sendOverhead, int responseHeaderSize, bool isLittleEndian)
			: base(deviceName, remoteEndPoint, sendOverhead, responseHeaderSize, isLittleEndian)
		{
		}

		/// <summary>
		/// Gets the response size from the header.
		/// </summary>
		/// <param name="reader">
		/// The reader.
		/// </param>
		/// <returns>
		/// The response size.
		/// </returns>
		protected override int GetResponseSizeFromHeader(ByteStreamReader reader)
		{
			// Wraps the base library reader in a ByteReader with the same stream and byte order,
			// so subclasses decode using the toolset reader type.
			ByteReader byteReader = new ByteReader(reader.Stream, reader.IsLittleEndian);
			return GetResponseSizeFromHeader(byteReader);
		}

		/// <summary>
		/// De-codes the response.
		/// </summary>
		/// <param name="reader">
		/// The reader.
		/// </param>
		/// <returns>
		/// <c>true</c> if the response is decoded.
		/// </returns>
		protected override bool DecodeResponse(ByteStreamReader reader)
		{
			// The same wrapping as for the header: the response is read from the stream the base
			// class supplied.
			ByteReader byteReader = new ByteReader(reader.Stream, reader.IsLittleEndian);
			return DecodeResponse(byteReader);
		}
	}
}

using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using DordaVio;

using Qualefen.Chp.Communication.DataSets.Messages;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Sends one <see cref="DataSetMessage"/> request over a TCP connection and waits for the
    /// device's <see cref="DataSetResponseMessage"/>; the request succeeds when the reply is the
    /// expected one and carries no error.
    /// </summary>
    public abstract class DataSetMessageSocketHandler : FixedHeaderTcpMessageSocketHandler
    {
        /// <summary>
        /// Creates a new, unconnected handler.
        /// </summary>
        /// <param name="remoteEndPoint">The device's data set end point.</param>
        /// <param name="timeout">The socket timeout.</param>
        /// <param name="isLittleEndian">Whether the device is little-endian.</param>
        protected DataSetMessageSocketHandler(IPEndPoint remoteEndPoint, TimeSpan timeout, bool isLittleEndian)
            : base(remoteEndPoint, DataSetMessage.HeaderLengthBytes, DataSetMessage.HeaderLengthBytes, timeout, isLittleEndian)
        {
        }

        /// <summary>
        /// Gets the reply of the last send, or <c>null</c> if none was decoded.
        /// </summary>
        public DataSetResponseMessage Response { get; private set; }

        /// <summary>
        /// Creates the request to send.
        /// </summary>
        protected abstract DataSetMessage CreateRequest();

        /// <summary>
        /// Determines whether the reply is the one that answers the request.
        /// </summary>
        protected abstract bool IsExpectedResponse(DataSetResponseMessage response);

        /// <summary>
        /// Sends the request and waits for the reply.
        /// </summary>
        /// <param name="progress">Reports the bytes sent, or <c>null</c>.</param>
        /// <param name="cancellationToken">The token used to cancel the send.</param>
        /// <param name="disconnectedWaitHandle">A wait handle that is signalled when the device is disconnected.</param>
        /// <param name="onDeviceDisconnected">The action to execute when the device is disconnected.</param>
        public Task<SocketHandlerResult> SendMessage(
            IProgress<int> progress,
            CancellationToken cancellationToken,
            WaitHandle disconnectedWaitHandle,
            Action onDeviceDisconnected)
        {
            var stream = new MemoryStream();
            CreateRequest().Serialize(new ByteStreamWriter(stream, IsLittleEndian));
            Response = null;
            return SendMessage(stream, progress, cancellationToken, disconnectedWaitHandle, onDeviceDisconnected);
        }

        /// <summary>
        /// The size of a reply is its 36-byte header plus the body length the header gives.
        /// </summary>
        protected override int GetResponseSizeFromHeader(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            reader.ReadAsciiString(DataSetMessage.CommandTokenLengthBytes);
            return checked(DataSetMessage.HeaderLengthBytes + (int)reader.Read<uint>());
        }

        /// <summary>
        /// Decodes the reply; only the expected reply without an error counts as success.
        /// </summary>
        protected override bool DecodeResponse(ByteStreamReader reader)
        {
            Response = DataSetMessageFactory.FromStream(reader) as DataSetResponseMessage;
            return Response != null && IsExpectedResponse(Response) && Response.ErrorCode == OSError.None;
        }
    }
}

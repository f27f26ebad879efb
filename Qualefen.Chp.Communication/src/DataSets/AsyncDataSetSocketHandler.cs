using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Qualefen.Chp.Communication.DataSets.Messages;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Sends the data set messages it is given, one at a time, over one TCP connection and waits
    /// for the device's reply to each; a send succeeds when the reply carries no error.
    /// </summary>
    public sealed class AsyncDataSetSocketHandler : DataSetMessageSocketHandler
    {
        private DataSetMessage m_request;

        /// <summary>
        /// Creates a new, unconnected handler.
        /// </summary>
        /// <param name="remoteEndPoint">The device's data set end point.</param>
        /// <param name="timeout">The socket timeout.</param>
        /// <param name="isLittleEndian">Whether the device is little-endian.</param>
        public AsyncDataSetSocketHandler(IPEndPoint remoteEndPoint, TimeSpan timeout, bool isLittleEndian)
            : base(remoteEndPoint, timeout, isLittleEndian)
        {
        }

        /// <summary>
        /// Sends <paramref name="message"/> and waits for the device's reply.
        /// </summary>
        public Task<SocketHandlerResult> SendMessage(
            DataSetMessage message,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            WaitHandle disconnectedWaitHandle,
            Action onDeviceDisconnected)
        {
            m_request = message ?? throw new ArgumentNullException(nameof(message));
            return SendMessage(progress, cancellationToken, disconnectedWaitHandle, onDeviceDisconnected);
        }

        /// <inheritdoc/>
        protected override DataSetMessage CreateRequest()
        {
            return m_request;
        }

        /// <summary>
        /// Only one request is outstanding on the connection, so any response answers it.
        /// </summary>
        protected override bool IsExpectedResponse(DataSetResponseMessage response)
        {
            return true;
        }
    }
}

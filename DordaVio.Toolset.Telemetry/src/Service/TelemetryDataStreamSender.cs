using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Takes over a toolset client's connection once the data stream has started, and sends it the
    /// raw radio data as it arrives.
    /// </summary>
    internal sealed class TelemetryDataStreamSender : ITcpConnectionHandler, IDisposable
    {
        private readonly object m_queueLock = new object();
        private readonly Queue<byte[]> m_queue = new Queue<byte[]>();
        private TcpConnection m_connection;

        public TelemetryDataStreamSender(TcpConnection connection)
        {
            m_connection = connection ?? throw new ArgumentNullException(nameof(connection));
            m_connection.SetHandler(this);
        }

        /// <summary>
        /// Queues data for sending.
        /// </summary>
        public void QueueData(byte[] data)
        {
            lock (m_queueLock)
                m_queue.Enqueue(data);

            m_connection?.StartWriting();
        }

        /// <summary>
        /// Drops the data not yet sent.
        /// </summary>
        public void ClearDataQueue()
        {
            lock (m_queueLock)
                m_queue.Clear();
        }

        public void Dispose()
        {
            if (m_connection != null)
            {
                m_connection.Dispose();
                m_connection = null;
            }
        }

        bool ITcpConnectionHandler.OnReadData(byte[] buffer, int bytesRead, int bufferSize)
        {
            // The client sends nothing once the stream has started.
            return true;
        }

        byte[] ITcpConnectionHandler.GetData()
        {
            lock (m_queueLock)
                return m_queue.Count > 0 ? m_queue.Dequeue() : null;
        }
    }
}

using System;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Takes over the connection to a toolset server once the data stream has started, and passes
    /// the raw radio data it receives to the remote radio's decoder.
    /// </summary>
    internal sealed class TelemetryDataStreamReceiver : ITcpConnectionHandler, IDisposable
    {
        private readonly Action<byte[], int> m_processData;
        private TcpConnection m_connection;

        public TelemetryDataStreamReceiver(TcpConnection connection, Action<byte[], int> processData)
        {
            m_connection = connection ?? throw new ArgumentNullException(nameof(connection));
            m_processData = processData ?? throw new ArgumentNullException(nameof(processData));
            m_connection.SetHandler(this);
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
            m_processData(buffer, bytesRead);
            return true;
        }

        byte[] ITcpConnectionHandler.GetData()
        {
            return null;
        }
    }
}

using System;
using System.Threading;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// A device (the logger, by an empty name, or one of its ancillaries) whose connection a send
    /// watches; the wait handles are set while the device is connected or disconnected.
    /// </summary>
    public sealed class MonitoredDevice : IDisposable
    {
        private readonly ManualResetEvent m_connected;
        private readonly ManualResetEvent m_disconnected;
        private bool m_isConnected;

        public MonitoredDevice(string deviceName, bool isConnected)
        {
            DeviceName = deviceName ?? string.Empty;
            m_isConnected = isConnected;
            m_connected = new ManualResetEvent(isConnected);
            m_disconnected = new ManualResetEvent(!isConnected);
        }

        public string DeviceName { get; }

        public bool IsConnected
        {
            get { return m_isConnected; }
            set
            {
                m_isConnected = value;
                if (value)
                {
                    m_disconnected.Reset();
                    m_connected.Set();
                }
                else
                {
                    m_connected.Reset();
                    m_disconnected.Set();
                }
            }
        }

        public WaitHandle ConnectedWaitHandle => m_connected;

        public WaitHandle DisconnectedWaitHandle => m_disconnected;

        public void Dispose()
        {
            m_connected.Dispose();
            m_disconnected.Dispose();
        }
    }
}

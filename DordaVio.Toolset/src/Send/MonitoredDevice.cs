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
            : this(deviceName, null, isConnected)
        {
        }

        /// <summary>
        /// Initialises a monitored device reached at <paramref name="address"/>.
        /// </summary>
        public MonitoredDevice(string deviceName, System.Net.IPEndPoint address, bool isConnected)
        {
            Address = address;
            DeviceName = deviceName ?? string.Empty;
            m_isConnected = isConnected;
            m_connected = new ManualResetEvent(isConnected);
            m_disconnected = new ManualResetEvent(!isConnected);
        }

        public string DeviceName { get; }

        /// <summary>
        /// Gets the end point the device is reached at, or <c>null</c> when not given.
        /// </summary>
        public System.Net.IPEndPoint Address { get; }

        /// <summary>
        /// Marks the device as about to reset: until it connects again, its connected handle is
        /// not set, so a wait for it to reconnect waits for the reconnection after the reset.
        /// </summary>
        public void ExpectReset()
        {
            m_connected.Reset();
        }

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

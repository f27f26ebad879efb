using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DordaVio.Toolset.Properties;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Tracks the connection state of a set of devices during a send. The list is held as passed,
    /// not copied, and devices are matched by name, with the empty name standing for the unnamed
    /// device.
    /// </summary>
    public class DeviceConnectionStatus
    {
        /// <summary>
        /// Constructs a context from connection state events
        /// </summary>
        /// <param name="devices">A list of devices to monitor</param>
        public DeviceConnectionStatus(IList<MonitoredDevice> devices)
        {
            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }

            m_devices = devices;
        }

        /// <summary>
        /// Sets a value indicating the named device's current connection state
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="isConnected"></param>
        public void SetIsConnected(String deviceName, bool isConnected)
        {
            // Only the first device with a matching name is updated, and an unknown name is
            // ignored.
            var device = m_devices.FirstOrDefault(x => x.DeviceName == deviceName);
            if (device != null)
            {
                device.IsConnected = isConnected;
            }
        }

        /// <summary>
        /// Returns a wait handle which can be waited upon for a reconnection event
        /// </summary>
        /// <remarks>
        /// To ensure the event is not missed, obtain this wait handle before sending the command which could result in a device reconnection,
        /// and then wait upon it after sending the command.
        /// </remarks>
        [Obsolete("Callers should use GetMonitoredDevice() to obtain the wait handle for a named device", true)]
        public WaitHandle ConnectedWaitHandle
        {
            get { return m_devices.First(x => String.IsNullOrEmpty(x.DeviceName)).ConnectedWaitHandle; }
        }

        /// <summary>
        /// Returns a wait handle which can be waited upon for a disconnection event
        /// </summary>
        /// <remarks>
        /// To ensure the event is not missed, obtain this wait handle before sending the command which could result in a device disconnection,
        /// and then wait upon it after sending the command.
        /// </remarks>
        [Obsolete("Callers should use GetMonitoredDevice() to obtain the wait handle for a named device", true)]
        public WaitHandle DisconnectedWaitHandle
        {
            get { return m_devices.First(x => String.IsNullOrEmpty(x.DeviceName)).DisconnectedWaitHandle; }
        }

        /// <summary>
        /// Returns the monitored device with the given name; a null name selects the device without a name.
        /// </summary>
        public MonitoredDevice GetMonitoredDevice(String ancillaryName)
        {
            if (ancillaryName == null)
            {
                ancillaryName = String.Empty;
            }

            // Unlike SetIsConnected, an unknown name makes First throw InvalidOperationException.
            return m_devices.First(x => x.DeviceName == ancillaryName);
        }

        /// <summary>
        /// Throws a SendException if the device has disconnected since construction of this status
        /// </summary>
        public void ThrowIfDisconnected(String deviceName)
        {
            // An unknown name never throws; only a listed device marked disconnected does.
            if (m_devices.Any(x => x.DeviceName == deviceName && !x.IsConnected))
            {
                throw new SendException(Resources.SendResult_DeviceDisconnected, "Unexpected disconnection");
            }
        }

        /// <summary>
        /// Throws a SendException if any device have disconnected since construction of this status
        /// </summary>
        public void ThrowIfAnyDisconnected()
        {
            // With an empty device list this never throws.
            if (m_devices.Any(x => !x.IsConnected))
            {
                throw new SendException(Resources.SendResult_DeviceDisconnected, "Unexpected disconnection");
            }
        }

        /// <summary>
        /// Waits for all devices to reconnect
        /// </summary>
        public void WaitForAllReconnects(CancellationToken cancellationToken)
        {
            // Handles are collected once, so devices added to the list afterwards are not waited
            // on.
            var waitHandles = m_devices.Select(x => x.ConnectedWaitHandle).ToArray();

            DateTime started = DateTime.Now;

            // Waits about 5 s at most, waking every 100 ms to notice cancellation. Timeout and
            // cancellation both return without error, so callers must check connection state
            // afterwards.
            while (!cancellationToken.IsCancellationRequested && DateTime.Now - started < s_reconnectTimeout)
            {
                // WaitAll accepts at most 64 handles and throws ArgumentException for an empty
                // array. It throws NotSupportedException for several handles on an STA thread, so
                // this must run off the WPF UI thread.
                if (WaitHandle.WaitAll(waitHandles, s_reconnectCancellationCheckTimeoutMs))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Internally held list of devices
        /// </summary>
        private readonly IList<MonitoredDevice> m_devices;

        /// <summary>
        /// The amount of time to wait for an ancillary reconnection before giving up.
        /// </summary>
        private static readonly TimeSpan s_reconnectTimeout = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// The amount of time to wait in between checks for device reconnectivity
        /// </summary>
        private const int s_reconnectCancellationCheckTimeoutMs = 100;
    }
}

using System;
using System.Net;
using System.Threading;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
    /// <summary>
    /// A send task that resets a device (which commits what was sent to it) and waits for the
    /// device to drop its connection and connect again.
    /// </summary>
    internal sealed class ResetDeviceSendTask : ISendTask
    {
        // The maximum time allowed for each of the disconnection and the reconnection.
        private static readonly TimeSpan s_resetTimeout = TimeSpan.FromSeconds(16);
        private const string s_logSource = "ResetDeviceSendTask";

        private readonly IAllowCancelCallback m_callback;
        private readonly string m_deviceName;
        private readonly IPEndPoint m_endPoint;
        private readonly IResettableDevice m_device;
        private readonly bool m_isLittleEndian;

        public ResetDeviceSendTask(IAllowCancelCallback callback, string deviceName, IPEndPoint endPoint, IResettableDevice device, bool isLittleEndian)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            m_callback = callback;
            m_deviceName = deviceName ?? string.Empty;
            m_endPoint = endPoint;
            m_device = device;
            m_isLittleEndian = isLittleEndian;
        }

        public SendPhase SendPhase { get { return SendPhase.Send; } }

        public string Description { get { return Resources.SendTaskDesciption_Resetting; } }

        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            if (deviceConnectionStatus == null)
                throw new ArgumentNullException(nameof(deviceConnectionStatus));

            // The device and the send both expect the connection to drop, so neither treats it as a failure.
            m_device.ExpectReset();
            MonitoredDevice monitoredDevice = deviceConnectionStatus.GetMonitoredDevice(m_deviceName);
            monitoredDevice.ExpectReset();

            using (var sender = new OSUdpMessageSender(m_deviceName, m_endPoint, m_isLittleEndian))
            {
                sender.Send(new OSResetMessage(), cancellationToken, deviceConnectionStatus);
            }

            m_callback.OnAllowCancel(true);
            Log.Add(Severity.Debug, s_logSource, "Waiting for device to disconnect");
            Wait(cancellationToken, monitoredDevice.DisconnectedWaitHandle, monitoredDevice.ConnectedWaitHandle);
            Log.Add(Severity.Debug, s_logSource, "Waiting for device to reconnect");
            Wait(cancellationToken, monitoredDevice.ConnectedWaitHandle);
            m_callback.OnAllowCancel(false);
        }

        /// <summary>
        /// Waits for any of <paramref name="handles"/>; while none is set, the send is reported as long running.
        /// </summary>
        private void Wait(CancellationToken cancellationToken, params WaitHandle[] handles)
        {
            var waitHandles = new WaitHandle[handles.Length + 1];
            waitHandles[0] = cancellationToken.WaitHandle;
            handles.CopyTo(waitHandles, 1);
            while (true)
            {
                int index = WaitHandle.WaitAny(waitHandles, s_resetTimeout);
                if (index == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if (index == WaitHandle.WaitTimeout)
                {
                    m_callback.OnLongRunning(true);
                }
                else
                {
                    m_callback.OnLongRunning(false);
                    return;
                }
            }
        }
    }
}

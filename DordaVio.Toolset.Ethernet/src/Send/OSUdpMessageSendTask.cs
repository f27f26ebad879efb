using System;
using System.Net;
using System.Threading;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
    /// <summary>
    /// A send task that sends one OS message to a device (the main device or an ancillary) on a
    /// given port of the device's address, and waits for the device to take it.
    /// </summary>
    internal sealed class OSUdpMessageSendTask : ISendTask
    {
        private readonly string m_deviceName;
        private readonly ushort m_port;
        private readonly OSUdpMessage m_message;
        private readonly bool m_isLittleEndian;

        public OSUdpMessageSendTask(SendPhase sendPhase, string description, string deviceName, ushort port, OSUdpMessage message, bool isLittleEndian)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            SendPhase = sendPhase;
            Description = description;
            m_deviceName = deviceName ?? string.Empty;
            m_port = port;
            m_message = message;
            m_isLittleEndian = isLittleEndian;
        }

        public SendPhase SendPhase { get; }

        public string Description { get; }

        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            var endPoint = new IPEndPoint(parameters.GetAddressForDevice(m_deviceName), m_port);
            using (var sender = new OSUdpMessageSender(m_deviceName, endPoint, m_isLittleEndian))
            {
                sender.Send(m_message, cancellationToken, deviceConnectionStatus);
            }
        }
    }
}

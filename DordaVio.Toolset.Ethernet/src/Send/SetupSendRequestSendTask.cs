using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Qualefen.Chp.Communication.OSMessages;
using Qualefen.Chp.Communication.DataSets;
using DordaVio.Toolset.Ethernet.DataSets;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Send;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Ethernet.Send
{ 
    /// <summary>
    /// Compile-phase task that sends a setup-send request to each listed ancillary before any data
    /// is sent.
    /// </summary>
    public class SetupSendRequestSendTask : ISendTask
    {
        // The names of the ancillary devices to receive send request messages
        private readonly IEnumerable<string> m_ancillariesRequiringSetupSendRequest;
        // Configuration settings for all devices
        private readonly IEnumerable<DeviceConnectionInfo> m_deviceInfos;


        /// <summary>
        /// Initialises a new instance of this class.
        /// </summary>
        /// <param name="ancillariesRequiringSetupSendRequest"></param>
        /// <param name="deviceInfos"></param>
        public SetupSendRequestSendTask(IEnumerable<string> ancillariesRequiringSetupSendRequest, IEnumerable<DeviceConnectionInfo> deviceInfos)
        {
            // An empty list throws ArgumentNullException just as null does, so callers must not
            // create this task when there is nothing to request.
            if (ancillariesRequiringSetupSendRequest == null || !ancillariesRequiringSetupSendRequest.Any()) 
                throw new ArgumentNullException("ancillariesRequiringSetupSendRequest");

            if (deviceInfos == null || !deviceInfos.Any()) 
                throw new ArgumentNullException("deviceInfos");

            m_ancillariesRequiringSetupSendRequest = ancillariesRequiringSetupSendRequest;
            m_deviceInfos = deviceInfos;
        }
        
        #region ISendTask members

        /// <summary>
        /// Gets the phase in which this task will execute.
        /// </summary>
        public SendPhase SendPhase { get { return SendPhase.PreSend; } }
        /// <summary>
        /// Gets a description of this task.
        /// </summary>
        public string Description { get { return Resources.SendTaskDesciption_RequestingToStartSend; } }

        /// <summary>
        /// Executes the this task.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="deviceConnectionStatus"></param>
        /// <param name="parameters"></param>
        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            // Names with no matching DeviceConnectionInfo are skipped without error, and a fresh
            // UDP sender is created and disposed for each device.
            foreach (var info in m_deviceInfos.Where(d => m_ancillariesRequiringSetupSendRequest.Contains(d.DeviceName)))
            {
                // Now send a send-setup request
                using (var sender = new OSUdpMessageSender(info.Address, info.IsLittleEndian))
                {
                    sender.Send(new SetupSendRequestMessage(), cancellationToken, deviceConnectionStatus);
                }
            }
        }
        #endregion
    }
}

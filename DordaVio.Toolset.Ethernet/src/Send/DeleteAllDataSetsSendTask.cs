using System;
using System.Collections.Generic;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using DordaVio.Toolset.Send;
using DordaVio.Toolset.Ethernet.Properties;

namespace DordaVio.Toolset.Ethernet.Send
{
    /// <summary>
    /// A <see cref="SendTask"/> that deletes dataset "folders", or all datasets from a device.
    /// </summary>
    /// <remarks>
    /// All of the datasets are removed from the device and the <see cref="DataSetStore"/> as specified,
    /// then the native folders are deleted from both the device and the <see cref="DataSetStore"/>.
    /// </remarks>
    public class DeleteAllDataSetsSendTask : DataSetMessageSendTask
    {
        /// <summary>
        /// Each socket handler gets 2 seconds to get its delete acknowledged.
        /// </summary>
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// When true, only dynamic datasets are deleted; this also picks the display name and
        /// message name passed to the base class.
        /// </summary>
        private readonly bool m_dynamic;

        /// <summary>
        /// Creates a dataset folder deletion send task.
        /// </summary>
        /// <param name="connectionsInfo">A function returning the list of loclahost UDP socket connections to create given a port and the device supports little Endianness </param>
        public DeleteAllDataSetsSendTask(IEnumerable<DeviceConnectionInfo> connectionsInfo) : this(connectionsInfo, false)
        {

        }
        
        /// <summary>
        /// Creates a dataset folder deletion send task.
        /// </summary>
        /// <param name="connectionsInfo">A function returning the list of loclahost UDP socket connections to create given a port and the device supports little Endianness </param>
        public DeleteAllDataSetsSendTask(IEnumerable<DeviceConnectionInfo> connectionsInfo, bool dynamic)
            : base(SendPhase.PreSend, Resources.SendTaskDesciption_DeletingExistingSetup, connectionsInfo, dynamic ? Resources.DisplayName_DeleteAllDynamicDatasetsMessage : Resources.DisplayName_DeleteAllDatasetsMessage, dynamic ? "Delete All Dynamic DataSets" : "Delete All DataSets")
        {
            m_dynamic = dynamic;
        }
        
        /// <summary>
        /// Called once per connection, so each device gets its own handler with that device's
        /// endianness.
        /// </summary>
        protected override DataSetMessageSocketHandler CreateSocketHandler(DeviceConnectionInfo connectionInfo)
        {
            if (connectionInfo == null) throw new ArgumentNullException("connectionInfo");
            return new DeleteAllDataSetsSocketHandler(connectionInfo.Address, s_timeout, connectionInfo.IsLittleEndian, m_dynamic);
        }
    }
}

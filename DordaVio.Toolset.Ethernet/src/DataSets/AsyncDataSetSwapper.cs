/*
 * Sends one swap request per data set and, after each request is confirmed sent, stores that data
 * set's checksum on the device as its dynamic data set checksum. The constructor keeps the
 * original data set sequence and the device, so OnSent can map a sent message back to its data set
 * by device path. The device's checksum is therefore updated only for swaps the base sender
 * reports as sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class AsyncDataSetSwapper : BaseAsyncDataSetMessageSender
    {
        private static readonly string s_mainDeviceName = string.Empty;
        private readonly IDevice m_device;
        private readonly IEnumerable<DataSetSendInfo> m_dataSets;

        public AsyncDataSetSwapper(IDevice device, IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, Guid patchingToken)
            : base("AsyncDataSetSwapper", "Swapping datasets", s_mainDeviceName, remoteEndPoint, dataSets.Select(d => CreateMessage(d, patchingToken)), isLittleEndian)
        {
            m_device = device;
            m_dataSets = dataSets;
        }

        private static DataSetMessage CreateMessage(DataSetSendInfo dataSet, Guid patchingToken)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException(nameof(dataSet));
            }
            if (patchingToken == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(patchingToken));
            }

            return new SwapDataSetMessage
            {
                DataSetName = dataSet.PathOnDevice,
                Token = patchingToken
            };
        }

        protected override void OnSent(DataSetMessage message)
        {
            base.OnSent(message);

            // The cast holds because CreateMessage only produces SwapDataSetMessage instances for
            // this sender.
            SwapDataSetMessage swapMessage = (SwapDataSetMessage)message;
            // Single throws if no data set, or more than one, has this device path, so paths must
            // be unique within the sequence.
            DataSetSendInfo sendInfo = m_dataSets.Single(d => d.PathOnDevice == swapMessage.DataSetName);
            m_device.SetDynamicDataSetChecksum(swapMessage.DataSetName, sendInfo.Checksum.Value);
        }
    }
}

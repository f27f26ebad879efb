/*
 * Builds, for each data set, a request that sets the shared patching token on the device for the
 * data set named by its device path, and sends the sequence through the base sender. As with the
 * other senders, the requests are built only when Send enumerates them, so a null data set or an
 * empty token throws from inside Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class AsyncDataSetPatchingTokenSetter : BaseAsyncDataSetMessageSender
    {
        private static readonly string s_mainDeviceName = string.Empty;

        public AsyncDataSetPatchingTokenSetter(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, Guid patchingToken)
            : base("AsyncPatchingTokenSetter", "Set patching tokens", s_mainDeviceName, remoteEndPoint, dataSets.Select(d => CreateMessage(d, patchingToken)), isLittleEndian)
        {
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

            return new SetDataSetGuidMessage
            {
                DataSetName = dataSet.PathOnDevice,
                Token = patchingToken
            };
        }
    }
}

/*
 * Builds one duplicate request per data set, naming the data set by its device path and carrying
 * the shared patching token, and hands the sequence to the base sender, which sends the requests
 * in order. The requests are built lazily through Select, so a null data set or an empty token
 * throws from inside Send when the base enumerates them, not from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class AsyncDataSetDuplicator : BaseAsyncDataSetMessageSender
    {
        private static readonly string s_mainDeviceName = string.Empty;

        public AsyncDataSetDuplicator(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, Guid patchingToken)
            : base("AsyncDataSetDuplicator", "Duplicating datasets", s_mainDeviceName, remoteEndPoint, dataSets.Select(d => CreateMessage(d, patchingToken)), isLittleEndian)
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

            return new DuplicateDataSetMessage
            {
                DataSetName = dataSet.PathOnDevice,
                Token = patchingToken
            };
        }
    }
}

/*
 * Turns each data set into a patch request that carries the data set's whole stream contents, its
 * device path and the shared patching token, and passes the sequence to the base sender. Messages
 * are created lazily as Send enumerates them, so each Send call builds new messages and reads
 * every source stream again. Argument errors from CreateMessage therefore surface during Send
 * rather than at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class AsyncDataSetPatcher : BaseAsyncDataSetMessageSender
    {
        private static readonly string s_mainDeviceName = string.Empty;

        public AsyncDataSetPatcher(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, Guid patchingToken)
            : base("AsyncDataSetPatcher", "Patching datasets", s_mainDeviceName, remoteEndPoint, dataSets.Select(d => CreateMessage(d, patchingToken)), isLittleEndian)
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

            PatchDataSetMessage message = new PatchDataSetMessage
            {
                DataSetName = dataSet.PathOnDevice,
                Token = patchingToken,
                Offset = 0
            };

            using (MemoryStream stream = new MemoryStream())
            {
                // Rewinding first makes every enumeration copy the whole stream from its start,
                // even if the stream was read earlier or by a previous Send.
                dataSet.DataSetStream.Position = 0;
                dataSet.DataSetStream.CopyTo(stream);
                message.Data = stream.ToArray();
            }

            return message;
        }
    }
}

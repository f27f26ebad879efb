/*
 * Turns each DataSetSendInfo into a store message that holds the data set's path on the device and
 * the full contents of its stream. It then passes that sequence to BaseAsyncDataSetMessageSender,
 * together with a device name, endpoint, endianness and a progress description. Every constructor
 * chains to the six-argument one, which chooses between plain and dynamic messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Qualefen.Chp.Communication.DataSets.Messages;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class AsyncDataSetSender : BaseAsyncDataSetMessageSender
    {
        /// <summary>
        /// Passes false for isLittleEndian, so the data is treated as big-endian, uses an empty
        /// device name, and sends plain, non-dynamic messages.
        /// </summary>
        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
        public AsyncDataSetSender(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets)
            : this(string.Empty, remoteEndPoint, dataSets, false, false)
        {
        }

        /// <summary>
        /// Uses an empty device name and plain, non-dynamic messages.
        /// </summary>
        public AsyncDataSetSender(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian)
            : this(string.Empty, remoteEndPoint, dataSets, isLittleEndian, false)
        {
        }

        public AsyncDataSetSender(IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, bool dynamic)
            : this(string.Empty, remoteEndPoint, dataSets, isLittleEndian, dynamic)
        {
        }

        [Obsolete("The constructor that supplies the endianness should now be used, this version assumes big-endian")]
        public AsyncDataSetSender(string deviceName, IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets)
            : this(deviceName, remoteEndPoint, dataSets, false, false)
        {
        }

        public AsyncDataSetSender(string deviceName, IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian)
            : this(deviceName, remoteEndPoint, dataSets, isLittleEndian, false)
        {
        }

        /// <summary>
        /// Select is deferred, so CreateMessage and its null check run only when the sequence is
        /// enumerated, while a null dataSets makes Select throw ArgumentNullException at once. The
        /// dynamic flag sets both the message type and the description text.
        /// </summary>
        public AsyncDataSetSender(string deviceName, IPEndPoint remoteEndPoint, IEnumerable<DataSetSendInfo> dataSets, bool isLittleEndian, bool dynamic)
            : base(nameof(AsyncDataSetSender), dynamic ? "Sending dynamic datasets" : "Sending datasets", deviceName, remoteEndPoint, dataSets.Select((d) => CreateMessage(d, dynamic)), isLittleEndian)
        {
        }

        private static DataSetMessage CreateMessage(DataSetSendInfo dataSet, bool dynamic)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException(nameof(dataSet));
            }

            // StoreDynamicDataSetMessage can be held as a StoreDataSetMessage, so both kinds share
            // the name and data setup below.
            StoreDataSetMessage message = dynamic ? new StoreDynamicDataSetMessage() : new StoreDataSetMessage();
            message.DataSetName = dataSet.PathOnDevice;
            using (var ms = new MemoryStream())
            {
                // Rewinds the stream so all of it is copied even if it was read before. The stream
                // must support seeking, and it is left positioned at its end.
                dataSet.DataSetStream.Seek(0, SeekOrigin.Begin);
                dataSet.DataSetStream.CopyTo(ms);
                message.SetData(ms.ToArray());
            }

            return message;
        }
    }
}

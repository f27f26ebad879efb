/*
 * Holds what is needed to send one data set: its path on the device, a stream with its contents, a
 * send-last flag and an optional checksum. Every value is fixed at construction.
 */
using System.IO;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public sealed class DataSetSendInfo
    {
        /// <summary>
        /// Leaves Checksum null.
        /// </summary>
        public DataSetSendInfo(string pathOnDevice, Stream dataSetStream, bool sendLast)
            : this(pathOnDevice, dataSetStream, sendLast, null)
        {
        }

        public DataSetSendInfo(string pathOnDevice, Stream dataSetStream, bool sendLast, uint? checksum)
        {
            PathOnDevice = pathOnDevice;
            DataSetStream = dataSetStream;
            SendLast = sendLast;
            Checksum = checksum;
        }

        public string PathOnDevice { get; private set; }

        public Stream DataSetStream { get; private set; }

        public bool SendLast { get; private set; }

        public uint? Checksum { get; private set; }
    }
}

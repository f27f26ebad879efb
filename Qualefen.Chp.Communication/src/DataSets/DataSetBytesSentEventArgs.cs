using System;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Reports progress as a count of bytes already sent.
    /// </summary>
    public class DataSetBytesSentEventArgs : EventArgs
    {
        public DataSetBytesSentEventArgs(int bytesSent)
        {
            BytesSent = bytesSent;
        }

        public int BytesSent { get; private set; }
    }
}

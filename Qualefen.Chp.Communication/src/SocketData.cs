using System.Net;
using System.Net.Sockets;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Encapsulates the information for data sent or received over a socket
    /// </summary>
    class SocketData
    {
        #region Constructors

        /// <summary>
        /// Initialises an instance of the <see cref="SocketData"/> class
        /// </summary>
        /// <param name="data">The raw data sent or received over the socket</param>
        /// <param name="length">The actual length of the data</param>
        /// <param name="endPoint">The end point data is being sent to or received from</param>
        public SocketData(byte[] data, int length, IPEndPoint endPoint)
        {
            // The array is stored as given without copying, so later changes to it by the caller
            // show through Data.
            Data = data;
            // Length is kept separately because a receive buffer is usually larger than the bytes
            // actually read. Readers must use Length, not Data.Length. For example, a 20-byte
            // datagram in a 1024-byte buffer has Length 20.
            Length = length;
            // For received data this is the sender, and for sent data it is the destination.
            // Nothing here checks it for null.
            EndPoint = endPoint;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the raw data for this
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Gets the length of the actual data, may be less than the length of the raw data array
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Gets the IP endpoint for this data is being sent to or received from
        /// </summary>
        public IPEndPoint EndPoint { get; private set; }

        #endregion Properties
    }
}

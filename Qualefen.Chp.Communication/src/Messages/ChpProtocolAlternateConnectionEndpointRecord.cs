namespace Qualefen.Chp.Communication.Messages
{
    using System;
    using System.Net;

    /// <summary>
    /// This is the standard end point address of the CHP.  In the past
    /// we accepted this message and ignored it, in favor of the default port.
    /// Since we now have multiple devices on a single HUB channel, we need to 
    /// read this property and bother to respect it.  We may bring online an
    /// optional feature where we completely ignore this information otherwise
    /// equipment can only have one network card.
    /// </summary>
    public class ChpProtocolAlternateConnectionEndpointRecord : IChpProtocolRecord
    {
        /// <summary>
        /// Record id 6 holds a different address and port to connect to.
        /// </summary>
        public const ushort RecordId = 6;

        public IPAddress ConnectedAddress { get; set; }

        public int ConnectedPort { get; set; }

        public void Serialize(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // The address and port go in network byte order, 6 bytes in all.
            writer.WriteIPAddressInNetworkByteOrder(ConnectedAddress);
            // The port is cut to 16 bits, so anything outside 0 to 65535 wraps.
            writer.WriteIPPortInNetworkByteOrder((ushort)ConnectedPort);
        }

        public void Deserialize(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            ConnectedAddress = reader.ReadIPAddressInNetworkByteOrder();
            ConnectedPort = reader.ReadIPPortFromNetworkByteOrder();
        }

        public ushort Id
        {
            get { return RecordId; }
        }
    }
}

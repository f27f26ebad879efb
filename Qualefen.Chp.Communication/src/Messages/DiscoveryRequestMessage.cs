using System;
using System.IO;
using System.Net;
using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery request message transmitted
    /// by a Toolset to locate compatible devices.
    /// </summary>
    public class DiscoveryRequestMessage
    {
        /// <summary>
        /// Special purpose value for the <see cref="ConnectionTimeout"/> property
        /// that indicates the Toolset is never going to connect.
        /// </summary>
        public const int NoTimeout = 0xFFFF;

        private const byte s_version = 0;

        /// <summary>
        /// Serializes the discovery request message to a byte stream.
        /// </summary>
        /// <param name="writer">A byte stream writer to which this object is serialized.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Layout: version byte, type byte, IPv4 address, port, timeout, each in this fixed
            // order.
            writer.Write(s_version);
            writer.Write((byte)Type);
            writer.WriteIPAddressInNetworkByteOrder(ResponseAddress);
            writer.WriteIPPortInNetworkByteOrder((ushort)ResponsePort);
            // Cast to 16 bits, so a timeout above 65535 seconds wraps around; NoTimeout is exactly
            // the largest value that still fits.
            writer.Write((ushort)ConnectionTimeout);
        }

        /// <summary>
        /// Populates this object with the contents of a byte stream.
        /// </summary>
        /// <param name="reader">A byte stream reader from which this object should be populated.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
        /// <exception cref="InvalidDataException">The version red is not as expected.</exception>
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // The version byte is checked before anything else is read, so an unknown version
            // throws without consuming the rest of the message.
            var version = reader.Read<byte>();
            if (version == s_version)
            {
                Type = (DiscoveryRequestMessageType)reader.Read<byte>();
                ResponseAddress = reader.ReadIPAddressInNetworkByteOrder();
                ResponsePort = reader.ReadIPPortFromNetworkByteOrder();
                // Unlike the port, the timeout is read in the reader's own byte order, not network
                // byte order.
                ConnectionTimeout = reader.Read<ushort>();
            }
            else
            {
                throw new InvalidDataException("Unrecognized message version");
            }
        }

        /// <summary>
        /// Gets or sets the type of request.
        /// </summary>      
        public DiscoveryRequestMessageType Type { get; set; }

        /// <summary>
        /// Gets or sets the IP address on the Toolset's network interconnect to which devices
        /// should reply.
        /// </summary>
        public IPAddress ResponseAddress { get; set; }

        /// <summary>
        /// Gets or sets the port on the Toolset's network interconnect to which devices
        /// should reply.
        /// </summary>
        public int ResponsePort { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds that should pass after sending this message before
        /// the Toolset has no further interest in connecting to discovered devices (also known
        /// as the Toolset's connection timeout).
        /// </summary>
        /// <remarks>
        /// NoTimeout should be used to indicate that a Toolset is not going to connect.
        /// </remarks>
        public int ConnectionTimeout { get; set; }
    }
}

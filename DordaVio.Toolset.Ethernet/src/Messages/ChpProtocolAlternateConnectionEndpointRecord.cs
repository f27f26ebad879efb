/*
 * A protocol record giving the IP address and port that other station profiles should connect to
 * for the control channel. Serialize writes the address and then the port, both in network byte
 * order. Deserialize reads them back in the same order. Id reports the fixed record identifier, so
 * a reader can tell this record apart from others that implement IChpProtocolRecord.
 */
using System;
using System.Net;

namespace DordaVio.Toolset.Ethernet.Messages
{
    /// <summary>
    /// Protocol record containing details of the alternate connection endpoint
    /// that other station profiles should connect to to be able to communciate
    /// on the control channel.
    /// </summary>
    /// <remarks>For example, for dataset communications where the master station profile
    /// moved the data from a dataset master to its dual while retaining communications
    /// with other station profiles in the system on its existing control channel.</remarks>
    public class ChpProtocolAlternateConnectionEndpointRecord : IChpProtocolRecord
    {
        /// <summary>
        /// Record identifier.
        /// </summary>
        public const ushort RecordId = 6;

        /// <summary>
        /// Gets or sets the IP address of the alternate connection endpoint.
        /// </summary>
        /// <value>The IP address to connect to for communication on the control channel</value>
        public IPAddress ConnectedAddress { get; set; }

        /// <summary>
        /// Gets or sets the port of the alternate connection endpoint.
        /// </summary>
        public int ConnectedPort { get; set; }
        #region IChpProtocolRecord Members
        /// <summary>
        /// Serializes this instance into the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void Serialize(ByteWriter writer)
        {
            // The check runs before writing, so a null writer produces no output.
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Written first; Deserialize reads the address before the port.
            writer.WriteIPAddressInNetworkByteOrder(ConnectedAddress);
            // The port is cast to ushort, so values above 65535 are truncated. For example, 70000
            // is written as 4464.
            writer.WriteIPPortInNetworkByteOrder((ushort)ConnectedPort);
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void Deserialize(ByteReader reader)
        {
            // The check runs before reading, so a null reader changes no properties.
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Read first, in the same order that Serialize writes it.
            ConnectedAddress = reader.ReadIPAddressInNetworkByteOrder();
            // The port comes back as a value between 0 and 65535, because only a ushort-sized
            // field was written.
            ConnectedPort = reader.ReadIPPortFromNetworkByteOrder();
        }

        /// <summary>
        /// Gets the record identifier
        /// </summary>
        public ushort Id
        {
            // Always the RecordId constant of this class.
            get { return RecordId; }
        }
        #endregion
    }
}

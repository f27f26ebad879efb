/*
 * A protocol record carrying the port number for the channel used to communicate with monitored
 * datasets at the remote station. Its only field is that port, written and read as an unsigned
 * 16-bit value. Id reports the fixed record identifier that distinguishes it from other
 * IChpProtocolRecord types.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Messages
{
    /// <summary>
    /// CHP protocol record containing details of the port number that can be used
    /// to communicate with <see cref="MasterDataSetSupportInterface">monitored datasets</see>
    /// within the remote end station.
    /// </summary>
    /// <remarks>For example:
    /// For dataset communications where the master station profile
    /// moved the data from a dataset master to its dual while retaining communications
    /// with other station profiles in the system on its existing control channel.</remarks>
    public class ChpProtocolAlternateDataSetCommunicationInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// Record identifier.
        /// </summary>
        public const ushort RecordId = 7;

        /// <summary>
        /// Gets or sets the port number of the dataset communications channel.
        /// </summary>
        public int Port { get; set; }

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
             // Written with the generic Write<ushort>, not the network-byte-order helper the
             // endpoint record uses. Ports above 65535 are truncated; 70000 becomes 4464.
             writer.Write<ushort>((ushort)this.Port);
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void Deserialize(ByteReader reader)
        {
            // The check runs before reading, so a null reader leaves Port unchanged.
            if (reader == null)
            {
                 throw new ArgumentNullException("reader");
            }
            // The ushort widens into the int property without loss, giving a value between 0 and
            // 65535.
            this.Port = reader.Read<ushort>();
        }

        /// <summary>
        /// Always returns this class's RecordId constant.
        /// </summary>
        public ushort Id
        {
            get { return RecordId; }
        }
        #endregion
    }
}

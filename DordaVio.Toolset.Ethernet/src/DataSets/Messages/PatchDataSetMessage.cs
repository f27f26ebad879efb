/*
 * A request telling a substation to overwrite part of a dynamic dataset. It carries the dataset
 * name, the Guid token that authorises the patch, a byte offset, and the patch bytes. The body is
 * the bounded name, 16 token bytes, Offset as an int, then an int length followed by that many raw
 * bytes. A null or empty Data array is sent as a bare zero length. Any length of zero or less read
 * back produces an empty array, so Data is never null after deserializing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a remote station profile telling it to apply updates
    /// within the dynamic dataset that has previously been created and
    /// registered.
    /// </summary>
    public class PatchDataSetMessage : DataSetMessage
    {
        /// <summary>
        /// Token code for dynamic patch messages
        /// </summary>
        public const string CommandToken = "DYN PATCH";

        /// <summary>
        /// Gets or sets the name of the dataset
        /// </summary>
        /// <value>The expected name of the dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the token that authorises applying the patch
        /// </summary>
        /// <value>Token provided by remote station capable of patching.</value>
        public Guid Token { get; set; }

        /// <summary>
        /// Gets or sets the offset in bytes within the dataset to start patching
        /// </summary>
        /// <value>The offset to apply to the patch.</value>
        public int Offset { get; set; }

        /// <summary>
        /// Gets or sets the data that defines the patch to be applied
        /// </summary>
        /// <value>The data that represents the patch.</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] Data { get; set; }

        #region Serialization

        /// <summary>
        /// Creates a new instance of the <see cref="PatchDataSetMessage"/> class.
        /// </summary>
        public PatchDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="PatchDataSetMessage"/> class.
        /// </summary>
        internal PatchDataSetMessage(ByteReader reader)
        {
            // The name comes first, bounded by the same limit as in SerializeBody.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);

            // Sixteen bytes are read for the Guid, matching ToByteArray on the sending side.
            byte[] tokenBytes = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(tokenBytes);
            Token = new Guid(tokenBytes);

            // Offset is read before the length, the same order in which SerializeBody writes them.
            Offset = reader.Read<int>();
            // This length prefix decides how many patch bytes follow.
            int dataLength = reader.Read<int>();
            // A length of zero or less yields an empty array and reads nothing further, so a
            // negative count never reaches the array allocation.
            if (dataLength <= 0)
            {
                Data = new byte[0];
            }
            else
            {
                // For a length of 3, the array is sized to 3 and ReadRawBytes is asked to fill it
                // from the following bytes.
                Data = new byte[dataLength];
                reader.ReadRawBytes(Data);
            }
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            writer.WriteRawBytes(Token.ToByteArray());
            // Offset is written as given; its range against the dataset size is not checked here.
            writer.Write(Offset);
            // Null and empty arrays both fall through to the zero-length branch.
            if (Data != null && Data.Length > 0)
            {
                // The length prefix comes first, then the bytes. Data of {0x01, 0x02, 0x03} goes
                // out as int 3 followed by those three bytes.
                writer.Write(Data.Length);
                writer.WriteRawBytes(Data);
            }
            else
            {
                // Only the zero length is written and no data bytes follow. The reader turns this
                // into an empty array.
                writer.Write(0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return PatchDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Patch dataset ()".
                return String.Format(System.Globalization.CultureInfo.CurrentCulture, "Patch dataset ({0})", this.DataSetName);
            }
        }
    }
}

/*
 * A request asking a substation to copy a named dynamic dataset, carrying the dataset name and a
 * Guid transaction token. SerializeBody writes the bounded name and then the 16 bytes of
 * Token.ToByteArray. The reader constructor reads the name and then exactly 16 bytes back into a
 * Guid, in the same order. Reordering either side breaks the round trip.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message to duplicate a named dataset
    /// </summary>
    public class DuplicateDataSetMessage : DataSetMessage
    {
        /// <summary>
        /// Command token for duplicating a dynamic dataset
        /// </summary>
        public const string CommandToken = "DYN DUPLICATE";

        /// <summary>
        /// Message body length
        /// </summary>
        internal const int BodyLengthBytes = 92;

        /// <summary>
        /// Gets or sets the name of the dataset to be duplicated
        /// </summary>
        /// <value>The name of the dataset to be duplicated.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the token that identifies this transaction
        /// </summary>
        /// <value>Token that identifies this transaction.</value>
        public Guid Token { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="DuplicateDataSetMessage"/> class
        /// </summary>
        public DuplicateDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DuplicateDataSetMessage"/> class
        /// </summary>
        internal DuplicateDataSetMessage(ByteReader reader)
        {
            // The name has to be read with the same length limit the writer used, otherwise the
            // token bytes that follow are taken from the wrong place.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // The buffer is sixteen bytes, the size of a Guid, which is what ToByteArray produces
            // when sending.
            byte[] tokenBytes = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(tokenBytes);
            // Rebuilds the Guid from the raw bytes; new Guid(bytes) is the inverse of ToByteArray.
            Token = new Guid(tokenBytes);
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            // The check runs first, so nothing is written when the writer is missing.
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Written first, matching the order in which the reader constructor consumes it.
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // The token is always sixteen raw bytes with no length prefix. The reader depends on
            // that fixed size.
            writer.WriteRawBytes(Token.ToByteArray());
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return DuplicateDataSetMessage.CommandToken;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name yields "Duplicate dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Duplicate dataset ({0})", this.DataSetName);
            }
        }
    }
}

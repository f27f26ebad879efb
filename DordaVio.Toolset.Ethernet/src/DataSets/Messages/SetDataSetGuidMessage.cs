/*
 * A request that assigns a patching Guid to a named dynamic dataset. The body is the bounded name
 * followed by the 16 raw bytes of Token.ToByteArray. SerializeBody writes them in that order and
 * the reader constructor reads them back in that order. Both sides use MaximumDataSetNameLength
 * for the name, so the token is found at the same place on both ends.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message used to set the patching Guid for a given dynmaic dataset.
    /// </summary>
    public class SetDataSetGuidMessage : DataSetMessage
    {
        /// <summary>
        /// Command token for setting the dataset patching token
        /// </summary>
        public const string CommandToken = "DYN SET GUID";
        /// <summary>
        /// Derived from MaximumDataSetNameLength plus 64, so raising the name limit by 8 raises
        /// this value by 8 as well.
        /// </summary>
        internal const int BodyLengthBytes = DataSetConstants.MaximumDataSetNameLength + 64;

        /// <summary>
        /// Gets or sets the name of the dataset
        /// </summary>
        /// <value>The name of the dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the token that identifies this transaction
        /// </summary>
        /// <value>Token that identifies this transaction.</value>
        public Guid Token { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="SetDataSetGuidMessage"/> class.
        /// </summary>
        public SetDataSetGuidMessage()
        { 
        }

        /// <summary>
        /// Creates a new instance of the <see cref="SetDataSetGuidMessage"/> class.
        /// Because this is the end of command a byte reader is requred to deserialized
        /// this message.
        /// </summary>
        internal SetDataSetGuidMessage(ByteReader reader)
        {
            // The same name limit as SerializeBody; a mismatch shifts where the token bytes are
            // read from.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);

            // Sixteen bytes, the size of a Guid and the length produced by ToByteArray.
            byte[] tokenBytes = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(tokenBytes);
            // new Guid(bytes) reverses ToByteArray, so the token comes back exactly as sent.
            Token = new Guid(tokenBytes);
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

            // Written first, matching the reader's order.
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // An unset Token still writes sixteen bytes, so the body has the same shape whether or
            // not a token was assigned.
            writer.WriteRawBytes(Token.ToByteArray());
        }

        /// <summary>
        /// See <see cref="DataSetMessage.GetCommandToken"/>.
        /// </summary>
        /// <returns>The token that identies the command, <see cref="CommandToken"/>.</returns>
        protected override string GetCommandToken()
        {
            // Returns this class's own constant.
            return SetDataSetGuidMessage.CommandToken;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Set dataset patching token ()".
                return String.Format(CultureInfo.CurrentCulture, "Set dataset patching token ({0})", this.DataSetName);
            }
        }
    }
}

/*
 * A request asking a remote station to read a named dynamic dataset, with a Guid token that
 * authorises the read. The body is the bounded name followed by the 16 raw bytes of the token.
 * SerializeBody writes them in that order and the reader constructor consumes them in the same
 * order. The two sides must agree on both the name limit and the token width.
 */
using System;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a remote station profile to request the dataset identified.
    /// </summary>
    public class ReadDataSetMessage : DataSetMessage
    {
        /// <summary>
        /// Token code for dynamic read messages
        /// </summary>
        public const string CommandToken = "DYN READ";

        /// <summary>
        /// Gets or sets the name of the dataset
        /// </summary>
        /// <value>The expected name of the dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the token that authorises reading the dataset
        /// </summary>
        /// <value>Token provided by remote station capable of patching.</value>
        public Guid Token { get; set; }

        #region Serialization
        /// <summary>
        /// Creates a new instance of the <see cref="ReadDataSetMessage"/> class.
        /// </summary>
        public ReadDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ReadDataSetMessage"/> class.
        /// </summary>
        internal ReadDataSetMessage(ByteReader reader)
        {
            // The name limit must match the one in SerializeBody, or the token bytes would be read
            // from the wrong position.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);

            // Sixteen bytes, the size of a Guid, matching Token.ToByteArray on the sending side.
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
            // The check runs before anything is written.
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Written first, in the same order the reader expects it.
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // An unset Token is still sixteen bytes, so the body length does not depend on whether
            // a token was assigned.
            writer.WriteRawBytes(Token.ToByteArray());
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return ReadDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Read dataset ()".
                return String.Format(System.Globalization.CultureInfo.CurrentCulture, "Read dataset ({0})", this.DataSetName);
            }
        }
    }
}

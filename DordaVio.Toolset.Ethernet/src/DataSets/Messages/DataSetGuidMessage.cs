/*
 * A response that carries a status code, a dataset name and a Guid token for a dynamic dataset
 * that is ready to be patched. SerializeBody writes the status as a uint, then the bounded name,
 * then the 16 raw bytes of the Guid. The reader constructor reads the same three fields in the
 * same order. Any new field must go at the same position on both sides, or every field after it is
 * misread.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent when a named dataset has been registered and is ready for
    /// applying patches. This message informs the station controller that the
    /// patchable dataset is registered and enables it to take certain other
    /// actions, such as writing to non-volatile store.
    /// </summary>
    public class DataSetGuidMessage : DataSetResponseMessage
    {
        #region Command Token
        /// <summary>
        /// Token code for announcement messages
        /// </summary>
        public const string CommandToken = "DYN GUID";
        #endregion

        /// <summary>
        /// Gets or sets the name of the created dataset
        /// </summary>
        /// <value>The name of the created dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the token that identies this transaction
        /// </summary>
        /// <value>Token that identifies this transaction.</value>
        public Guid Token { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="DataSetGuidMessage"/> class.
        /// </summary>
        public DataSetGuidMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DataSetGuidMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal DataSetGuidMessage(ByteReader reader)
        {
            // The status is read as an unsigned 32-bit value and cast through int into OSError. In
            // the default unchecked context, 0xFFFFFFFF becomes -1 before the enum conversion.
            ErrorCode = (OSError)(int)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // Marshal.SizeOf for Guid is 16, which matches the length of the array that
            // Token.ToByteArray produces on the sending side.
            byte[] tokenBytes = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(tokenBytes);
            // The Guid(byte[]) constructor is the inverse of ToByteArray, so the token comes back
            // exactly as it was sent.
            Token = new Guid(tokenBytes);
        }

        #region Serialization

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

            // Cast to uint so the value matches the Read<uint> that the reader constructor
            // performs first.
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // An unset Token is still written as sixteen bytes, so the body always has the same
            // shape whether or not a token was assigned.
            writer.WriteRawBytes(Token.ToByteArray());
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return DataSetGuidMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Uses the current culture; a null name formats as "Dataset patching token ()".
                return String.Format(CultureInfo.CurrentCulture, "Dataset patching token ({0})", this.DataSetName);
            }
        }
    }
}

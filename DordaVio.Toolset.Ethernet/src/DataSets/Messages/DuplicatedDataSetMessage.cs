/*
 * A response from a substation reporting the result of a duplication. It carries a status code,
 * the dataset name, how many bytes were duplicated, and optional diagnostic bytes. The wire order
 * is status, name, count, diagnostics, and SerializeBody and the reader constructor must keep
 * exactly that order. When diagnostics are null or empty, the sender writes a zero uint in their
 * place, so the field is always present. The same status, name and diagnostics pattern recurs in
 * the other response messages.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent from station profiled after a named dataset has been
    /// duplicated on request from a master station profile. The duplication
    /// process stores a copy of the named dataset into the shadow dataset area
    /// ready for patching. Any pending patches will be lost and the dataset
    /// not be patchable until a patching token is requested by a master.
    /// </summary>
    public class DuplicatedDataSetMessage : DataSetResponseMessage
    {
        #region Command Token
        /// <summary>
        /// Token code for announcement messages
        /// </summary>
        public const string CommandToken = "DYN DUPLICATED";
        #endregion

        /// <summary>
        /// Gets or sets the name of the duplicated dataset
        /// </summary>
        /// <value>The name of the duplicated dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the amount of data duplicated
        /// </summary>
        /// <value>The bytes duplicated.</value>
        public int BytesDuplicated { get; set; }

        /// <summary>
        /// Gets or sets any diagnostic text returned by the substation dataset
        /// </summary>
        /// <value>Diagnostic text generated during processing</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] DiagnosticData { get; set; }

        #region Serialization
        /// <summary>
        /// Creates a new instance of the <see cref="DuplicatedDataSetMessage"/> class.
        /// </summary>
        public DuplicatedDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DuplicatedDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal DuplicatedDataSetMessage(ByteReader reader)
        {
            // The status is read as a uint and cast through int into OSError, mirroring the (uint)
            // cast in SerializeBody. Large unsigned values become negative ints in an unchecked
            // context.
            ErrorCode = (OSError)(int)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // A signed 32-bit count; nothing here rejects a negative value.
            BytesDuplicated = reader.Read<int>();
            // Uses the parameterless ReadRawBytes overload. Its counterpart on the sending side is
            // either WriteRawBytesWithLength or the bare zero uint.
            DiagnosticData = reader.ReadRawBytes();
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

            // Cast to uint to pair with the Read<uint> that starts the reader constructor.
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // Written after the name and before diagnostics, at the same position the reader
            // expects it.
            writer.Write(BytesDuplicated);

            // Null and zero-length arrays both take the else branch, so both produce the same
            // bytes on the wire.
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                // A zero uint stands where the diagnostic block would be, so the field is present
                // even when there is nothing to report.
                writer.Write((uint)0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return DuplicatedDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Duplicated dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Duplicated dataset ({0})", this.DataSetName);
            }
        }
    }
}

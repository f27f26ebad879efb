/*
 * A response from a substation reporting the result of a patch. It carries a status code, the
 * dataset name, the offset where the patch was applied, how many bytes were written, and optional
 * diagnostic bytes. The wire order is status, name, Offset, BytesWritten, diagnostics, and
 * SerializeBody and the reader constructor must keep it identical. Missing or empty diagnostics
 * are encoded as a single zero uint so the field is always present.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent in response to a dataset patch from a substation
    /// </summary>
    public class PatchedDataSetMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Token code for announcement messages
        /// </summary>
        public const string CommandToken = "DYN PATCHED";

        /// <summary>
        /// Gets or sets the name of the patched dataset
        /// </summary>
        /// <value>The name of the patched dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the offset where the patch was applied
        /// </summary>
        /// <value>The offset in bytes where the patch was applied.</value>
        public int Offset { get; set; }

        /// <summary>
        /// Gets or sets the amount of data from the patch applied
        /// </summary>
        /// <value>Bytes of data used to update the dataset.</value>
        public int BytesWritten { get; set; }

        /// <summary>
        /// Gets or sets any diagnostic text returned by the substation profile
        /// </summary>
        /// <value>Diagnostic text generated during processing</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] DiagnosticData { get; set; }

        #region Serialization
        /// <summary>
        /// Creates a new instance of the <see cref="PatchedDataSetMessage"/> class.
        /// </summary>
        public PatchedDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="PatchedDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal PatchedDataSetMessage(ByteReader reader)
        {
            // The status is read as a uint and cast through int into OSError, the reverse of the
            // (uint) cast on the writing side.
            ErrorCode = (OSError)(int)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // Offset is read before BytesWritten. Swapping these two lines would silently exchange
            // the values, because both are ints.
            Offset = reader.Read<int>();
            // A signed count; nothing here rejects a negative value.
            BytesWritten = reader.Read<int>();
            // The parameterless ReadRawBytes overload reads the diagnostics that SerializeBody
            // writes last.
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

            // Cast to uint to match the Read<uint> that starts the reader constructor.
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // Offset and BytesWritten are both ints, so their order here must match the reader
            // exactly.
            writer.Write(Offset);
            writer.Write(BytesWritten);

            // Null and zero-length diagnostics take the same branch and produce the same bytes.
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                // A zero uint keeps the diagnostics field present when there is nothing to send.
                writer.Write((uint)0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return PatchedDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Patched dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Patched dataset ({0})", this.DataSetName);
            }
        }
    }
}

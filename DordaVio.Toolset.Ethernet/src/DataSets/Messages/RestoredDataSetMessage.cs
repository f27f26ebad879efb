/*
 * A response reporting the result of a restore. It carries a status code, the dataset name, the
 * number of bytes rolled back, and optional diagnostic bytes. The wire order is status, name,
 * BytesRestored, diagnostics, and the reader constructor reads them in exactly that order. When
 * diagnostics are null or empty, a zero uint takes their place so the field is always present.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent in response to a datset restoration request
    /// </summary>
    public class RestoredDataSetMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Token code for announcement messages
        /// </summary>
        public const string CommandToken = "DYN RESTORED";

        /// <summary>
        /// Gets or sets the name of the restored dataset
        /// </summary>
        /// <value>The name of the restored dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the amount of data rolled back in the restoration
        /// </summary>
        /// <value>The number of bytes restored.</value>
        public int BytesRestored { get; set; }

        /// <summary>
        /// Gets or sets any diagnostic text returned by the substation profile
        /// </summary>
        /// <value>Diagnostic text generated during processing</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] DiagnosticData { get; set; }

        #region Serialization
        /// <summary>
        /// Creates a new instance of the <see cref="RestoredDataSetMessage"/> class.
        /// </summary>
        public RestoredDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="RestoredDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal RestoredDataSetMessage(ByteReader reader)
        {
            // The status is read as a uint and cast through int into OSError, the reverse of the
            // (uint) cast in SerializeBody.
            ErrorCode = (OSError)(int)reader.Read<uint>();
            // The same name limit as the writer, keeping the following int in place.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // A signed count; nothing here rejects a negative value.
            BytesRestored = reader.Read<int>();
            // The parameterless ReadRawBytes overload consumes the diagnostics field written last.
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

            // Cast to uint so the first field matches Read<uint> on the receiving side.
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
            // Written between the name and the diagnostics, at the position the reader expects.
            writer.Write(BytesRestored);

            // Null and zero-length diagnostics both take the else branch and produce the same
            // bytes.
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                // A zero uint keeps the diagnostics field present when there is nothing to report.
                writer.Write((uint)0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return RestoredDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Restored dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Restored dataset ({0})", this.DataSetName);
            }
        }
    }
}

/*
 * The final response to a read request, carrying a status code, the dataset name, the data read,
 * and optional diagnostic bytes. The data is written as an int length followed by the raw bytes,
 * and the diagnostics follow it. The data length must therefore be honoured exactly for the
 * diagnostics to be found. Null or empty Data is sent as a zero length and comes back as an empty
 * array. Null or empty diagnostics are sent as a zero uint. SerializeBody and the reader
 * constructor must keep the order status, name, data, diagnostics.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent in response to a read dataset request once a request for
    /// the dataset (which may be spliting into segments) is complete.
    /// </summary>
    public class ReadDataSetDoneMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Token code for announcement messages
        /// </summary>
        public const string CommandToken = "DYN READ DONE";

        /// <summary>
        /// Gets or sets the name of the read dataset
        /// </summary>
        /// <value>The expected name of the dataset to be read.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the block of data read from dataset
        /// </summary>
        /// <value>The data read from the dataset.</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets any diagnostic text returned by the substation dataset
        /// </summary>
        /// <value>Diagnostic text generated during processing</value>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Otherwise we would need Get/Set methods")]
        public byte[] DiagnosticData { get; set; }

        #region Serialization
        /// <summary>
        /// Creates a new instance of the <see cref="ReadDataSetDoneMessage"/> class.
        /// </summary>
        public ReadDataSetDoneMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ReadDataSetDoneMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal ReadDataSetDoneMessage(ByteReader reader)
        {
            // The status is read as a uint and cast through int into OSError, mirroring the (uint)
            // cast when writing.
            ErrorCode = (OSError)(int)reader.Read<uint>();
            // Read with the same MaximumDataSetNameLength limit that SerializeBody uses.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // This length prefix is the count written by SerializeBody, or zero when there was no
            // data.
            int dataLength = reader.Read<int>();

            // A length of zero or less yields an empty array and consumes nothing more, so Data is
            // never null after reading.
            if (dataLength <= 0)
            {
                Data = new byte[0];
            }
            else
            {
                // For a length of 5, a five-byte array is created and ReadRawBytes is asked to
                // fill it. The diagnostics are then read from whatever follows.
                Data = new byte[dataLength];
                reader.ReadRawBytes(Data);
            }

            // The diagnostics come last, after exactly the bytes claimed by the data length.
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

            // Cast to uint to pair with Read<uint> in the reader constructor.
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);

            // Null and empty Data both go to the zero-length branch.
            if (Data != null && Data.Length > 0)
            {
                // The length prefix comes before the bytes. 5 bytes of data are written as int 5
                // followed by the five bytes.
                writer.Write(Data.Length);
                writer.WriteRawBytes(Data);
            }
            else
            {
                // A zero length with no following bytes, which the reader turns into an empty
                // array.
                writer.Write(0);
            }

            // Null and zero-length diagnostics produce the same encoding.
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                // A zero uint stands in for the diagnostics block so the field is always present.
                writer.Write((uint)0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return ReadDataSetDoneMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Read dataset done ()".
                return String.Format(CultureInfo.CurrentCulture, "Read dataset done ({0})", this.DataSetName);
            }
        }
    }
}

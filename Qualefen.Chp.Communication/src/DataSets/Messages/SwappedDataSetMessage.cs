using System;
using System.Globalization;
using DordaVio;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Describes a message indicating that the device has swapped out the configured dataset with
    /// an alternative data-set.
    /// </summary>
    public class SwappedDataSetMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Describes the type of command.
        /// </summary>
        public const string CommandToken = "DYN SWAPPED";

        /// <summary>
        /// Initializes a new instance of the <see cref="SwappedDataSetMessage"/>.
        /// </summary>
        public SwappedDataSetMessage()
        {
        }

        internal SwappedDataSetMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Fields are read in wire order: a 32-bit error code, a 28-byte ASCII name, then the
            // diagnostic bytes. SerializeBody writes the same order, so the two must change
            // together.
            ErrorCode = (OSError)reader.Read<uint>();
            // The name occupies a fixed 28-byte slot on the wire regardless of its actual length.
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            DiagnosticData = reader.ReadRawBytes();
        }

        /// <summary>
        /// Overridden to serialize the body of the message.
        /// </summary>
        /// <param name="writer">The <see cref="ByteStreamWriter"/> to use.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The error code is written as an unsigned 32-bit value, matching the uint read when
            // the message is parsed.
            writer.Write((uint)ErrorCode); // Error code

            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes); // Name

            // Null and empty diagnostic data are written the same way, so the reading side cannot
            // tell one from the other.
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                // A zero-valued uint is written where a length prefix would otherwise go, standing
                // for an empty diagnostic block.
                writer.Write(0u);
            }
        }

        /// <summary>
        /// Gets the name of the dataset that has been swapped
        /// out.
        /// </summary>
        public string DataSetName
        {
            get;
            set;
        }

        /// <summary>
        /// Overridden to return the message description.
        /// </summary>
        public override string Description
        {
            // Formatting uses the current culture; a null DataSetName gives an empty pair of
            // brackets.
            get { return string.Format(CultureInfo.CurrentCulture, "Swapped dataset ({0})", DataSetName); }
        }

        /// <summary>
        /// Gets or sets any diagnostic data associated with the dynamic DataSets.
        /// </summary>
        public byte[] DiagnosticData
        {
            get;
            set;
        }

        /// <summary>
        /// Overridden to return the command token.
        /// </summary>
        /// <returns>The command token.</returns>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }
    }
}

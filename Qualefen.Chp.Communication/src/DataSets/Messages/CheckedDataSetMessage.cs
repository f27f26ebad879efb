using DordaVio;
namespace Qualefen.Chp.Communication.DataSets.Messages
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Represents the response to a <see cref="CheckDataSetMessage"/> message.
    /// </summary>
    public class CheckedDataSetMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Command message token.
        /// </summary>
        public const string CommandToken = "CHECKED";

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckedDataSetMessage"/> class.
        /// </summary>
        public CheckedDataSetMessage()
        {
        }

        /// <summary>
        /// Reads the body in the same order SerializeBody writes it: a 4-byte error code, a 28-byte
        /// ASCII name field, then a 4-byte checksum, 36 bytes in all.
        /// </summary>
        internal CheckedDataSetMessage(ByteStreamReader reader)
        {
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            Checksum = reader.Read<uint>();
        }

        /// <summary>
        /// Gets or sets the name of the checked dataset
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the checksum of the data in the dataset.
        /// </summary>
        public uint Checksum { get; set; }

        /// <summary>
        /// Uses the current culture; the text is only for display, and the name is inserted
        /// unchanged.
        /// </summary>
        public override string Description
        {
            get
            {
                return String.Format(
                    CultureInfo.CurrentCulture,
                    "Checked dataset ({0})",
                    DataSetName);
            }
        }

        /// <summary>
        /// Serializes the body of this message to writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The error code goes on the wire as an unsigned 32-bit value, matching the cast used
            // when reading.
            writer.Write((uint)ErrorCode);

            // The name always takes exactly 28 bytes so that the checksum that follows sits at a
            // fixed offset.
            writer.WriteAsciiString(
                DataSetName,
                DataSetNameLengthBytes);

            writer.Write(Checksum);
        }

        /// <summary>
        /// Gets the command token.
        /// </summary>
        /// <returns>The command token.</returns>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }
    }
}

using System;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// A message indicating an error.
    /// </summary>
    public sealed class ErrorMessage : TelemetryMessage
    {

        /// <summary>
        /// This parameterless constructor is used by CreateMessage when decoding; the fields are
        /// filled in by DecodePayload.
        /// </summary>
        internal ErrorMessage() : base( TelemetryMessageType.Error)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorMessage"/> class.
        /// </summary>
        /// <param name="sourceMessageType">Type of the source message.</param>
        /// <param name="error">The error.</param>
        /// <param name="description">The description.</param>
        internal ErrorMessage(TelemetryMessageType sourceMessageType, ErrorCode error, string description = null)
            : base(TelemetryMessageType.Error)
        {
            SourceMessageType = sourceMessageType;
            ErrorCode = error;
            Description = description;
        }

        /// <summary>
        /// Gets the source message type.
        /// </summary>
        public TelemetryMessageType SourceMessageType { get; private set; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Encode the payload of this message.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(SourceMessageType);
            writer.Write(ErrorCode);
            // A null description is sent as an empty string, so a decoded message never reports
            // null.
            writer.WriteNullTerminatedUtf16String(Description ?? string.Empty);
        }

        /// <summary>
        /// Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="length">The length in bytes of the payload.</param>
        /// <returns>
        /// True if all the data could be decoded successfully.
        /// </returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Fields are read in the same order they are written: source type, error code, then a
            // null-terminated UTF-16 description. The length argument is not used, so the string
            // read ends at its terminator, not at the payload boundary.
            SourceMessageType = reader.Read<TelemetryMessageType>();
            ErrorCode = reader.Read<ErrorCode>();
            Description = reader.ReadNullTerminatedUtf16String();

            return true;
        }
    }
}

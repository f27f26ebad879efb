using System;
using System.Linq;
using DordaVio;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Legacy protocol request for a radio data stream. Replaced in later protocol versions with a more generic message.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
    sealed class LegacyRequestDataStreamMessage : TelemetryMessage
    {
        /// <summary>
        /// Create a new data stream request message.
        /// </summary>
        /// <param name="radio">Name of the radio the stream is requested from. Must not exceed <see cref="Radio.MaximumNameLengthIncludingNull"/>, including a terminating NULL.
        /// </param>
        internal LegacyRequestDataStreamMessage(string radio)
            : base(TelemetryMessageType.LegacyRequestDataStream)
        {
            if (string.IsNullOrEmpty(radio))
                throw new ArgumentNullException("radio");

            this.RadioName = radio;
        }

        /// <summary>
        /// Default constructor for a data stream request.
        /// </summary>
        internal LegacyRequestDataStreamMessage()
            : base(TelemetryMessageType.LegacyRequestDataStream)
        {
        }

        /// <summary>
        /// Gets the name of the radio the stream is being requested from.
        /// </summary>
        public string RadioName{ get; private set; }

        /// <summary>
        ///   Encode the payload of this message.
        /// </summary>
        /// <param name="writer"> The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(this.RadioName, Radio.MaximumNameLengthIncludingNull);
        }

        /// <summary>
        ///   Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader"> The reader.</param>
        /// <param name="length"> The length in bytes of the payload.</param>
        /// <returns> True if all the data could be decoded successfully.</returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (length < Radio.MaximumNameLengthIncludingNull)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            this.RadioName = reader.ReadAsciiString(Radio.MaximumNameLengthIncludingNull);
            return true;
        }
    }
}

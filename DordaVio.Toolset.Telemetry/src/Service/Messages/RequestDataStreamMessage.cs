/*
 * Asks for the data stream of the radio named in the payload. The payload is only that name, in a
 * fixed-size UTF-16 field of Radio.MaximumNameLengthIncludingNull. The parameterless constructor
 * leaves RadioName unset so that DecodePayload can fill it.
 */
#region Using Declarations

using DordaVio;

using System;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    internal sealed class RequestDataStreamMessage : TelemetryMessage
    {
        internal RequestDataStreamMessage(string radio)
            : base(TelemetryMessageType.RequestDataStream)
        {
            if (string.IsNullOrEmpty(radio)) throw new ArgumentNullException(nameof(radio));

            RadioName = radio;
        }

        internal RequestDataStreamMessage()
            : base(TelemetryMessageType.RequestDataStream)
        {
        }

        public string RadioName { get; private set; }

        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            writer.WriteUtf16String(RadioName, Radio.MaximumNameLengthIncludingNull);
        }

        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            // A length exactly equal to the name field is accepted, since nothing follows the
            // name.
            if (length < Radio.MaximumNameLengthIncludingNull) throw new ArgumentOutOfRangeException(nameof(length));

            RadioName = reader.ReadUtf16String(Radio.MaximumNameLengthIncludingNull);
            return true;
        }
    }
}

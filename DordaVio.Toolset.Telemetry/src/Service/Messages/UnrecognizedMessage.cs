/*
 * Stands in for a received message whose type is not recognized. Its own type is Unrecognized, and
 * the type that was received is kept in UnrecognizedMessageType.
 */
#region Using Directives

using DordaVio;

using System;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    internal sealed class UnrecognizedMessage : TelemetryMessage
    {
        internal UnrecognizedMessage(TelemetryMessageType unknownMessageType)
            : base(TelemetryMessageType.Unrecognized)
        {
            UnrecognizedMessageType = unknownMessageType;
        }

        public TelemetryMessageType UnrecognizedMessageType { get; private set; }

        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
        }

        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            // The payload is left unread and still reported as decoded, and encoding writes
            // nothing, so the received payload bytes are not kept.
            return true;
        }
    }
}

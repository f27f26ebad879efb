using System;
using System.IO;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    ///     Base class for any message passed between a TelemetryClient and TelemetryServer, whether
    ///     from a live telemetry device, or simulated standalone.
    /// </summary>
    public abstract class TelemetryMessage
    {
        /// <summary>
        ///     The offset in bytes from the start of the message to the first byte of the payload.
        /// </summary>
        private const int s_fixedHeaderSize = 8; // sizeof(TelemetryMessageType) + sizeof(int);

        private const string s_logSource = "TelemetryMessage";

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryMessage"/> class. Creates a message of the given type.
        /// </summary>
        /// <param name="type">The type.</param>
        protected TelemetryMessage(TelemetryMessageType type)
        {
            this.MessageType = type;
        }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public TelemetryMessageType MessageType { get; private set; }

        /// <summary>
        /// Encode the payload of this message.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected virtual void EncodePayload(ByteWriter writer)
        {
        }

        /// <summary>
        /// Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="length">The length in bytes of the payload.</param>
        /// <returns>
        /// True if all the data could be decoded successfully.
        /// </returns>
        protected virtual bool DecodePayload(ByteReader reader, int length)
        {
            return true;
        }

        /// <summary>
        /// Encodes this instance.
        /// </summary>
        /// <param name="writer">The writer.</param>
        internal void Encode(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            int length = 0;

            writer.Write(MessageType);
            
            long lengthPosition = writer.Stream.Position;
            // The length is written as a zero placeholder so the payload can be encoded first. Its
            // position is kept so the real value can be written over it afterwards.
            writer.Write(length); // placeholder values for now
            EncodePayload(writer);
            // This uses the whole stream length, so it assumes the message starts at offset zero
            // of the writer's stream. For example, a 4-byte ping payload makes a 12-byte stream,
            // and 12 - 8 gives a length of 4.
            length = (int)writer.Stream.Length - s_fixedHeaderSize;

            // Seeking back leaves the stream positioned just after the length field rather than at
            // the end of the payload. Anything written next would overwrite the payload.
            writer.Stream.Seek(lengthPosition, SeekOrigin.Begin);
            writer.Write(length);
        }

        /// <summary>
        /// Decodes the payload from the given reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="protocolValidated">Whether the protocol has been validated already, and a particular
        ///     message version can be supported.</param>
        /// <param name="protocolVersion">If the protocol was validated, the protocol version.</param>
        /// <returns>A new TelemetryMessage instance if the message could be decoded, otherwise null.
        /// </returns>
        internal static TelemetryMessage Decode(ByteReader reader, bool protocolValidated, uint protocolVersion)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            TelemetryMessageType messageType;
            int length = DecodeHeader(reader, out messageType);

            TelemetryMessage message;
            // Until the protocol is validated, only ProtocolInformation is decoded. Every other
            // type becomes an UnrecognizedMessage, and its payload is not read.
            if (protocolValidated || messageType == TelemetryMessageType.ProtocolInformation)
            {
                message = CreateMessage(messageType, protocolVersion);

                // A null message is never produced by CreateMessage, since unknown types go to the
                // default case. A payload that reports failure is logged and turns the whole
                // result into null.
                if (message != null && (message.DecodePayload(reader, length) == false))
                {
                    Log.Add(Severity.Error, s_logSource, "Failed to decode payload for message " + message.GetType());
                    message = null;
                }
            }
            else
            {
                message = new UnrecognizedMessage(messageType);
            }

            return message;
        }

        /// <summary>
        /// Creates the message.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="protocolVersion">The protocol version.</param>
        /// <returns>
        /// An appropriate TelemetryMessage instance, or null if the message could not be created.
        /// </returns>
        private static TelemetryMessage CreateMessage(TelemetryMessageType messageType, uint protocolVersion)
        {
            TelemetryMessage message = null;

            switch (messageType)
            {
                case TelemetryMessageType.ProtocolInformation:
                    message = new ProtocolInformationMessage();
                    break;
                case TelemetryMessageType.Ping:
                    message = new PingMessage();
                    break;
                case TelemetryMessageType.SubscribeTelemetryKeys:
                    message = new SubscribeTelemetryKeysMessage();
                    break;
                case TelemetryMessageType.PublishTelemetryKeys:
                    message = new PublishTelemetryKeysMessage();
                    break;
                case TelemetryMessageType.RequestPCPrivate:
                    message = new RequestPCPrivateMessage();
                    break;
                case TelemetryMessageType.ProvidePCPrivate:
                    message = new ProvidePCPrivateMessage();
                    break;
                case TelemetryMessageType.SubscribeRadios:
                    message = new SubscribeRadiosMessage();
                    break;
                case TelemetryMessageType.PublishRadios:
                    message = new PublishRadiosMessage();
                    break;
                case TelemetryMessageType.LegacyRequestDataStream:
                    message = new LegacyRequestDataStreamMessage();
                    break;
                case TelemetryMessageType.RequestDataStream:
                    message = new RequestDataStreamMessage();
                    break;
                case TelemetryMessageType.StartOfDataStream:
                    message = new StartOfDataStreamMessage();
                    break;
                case TelemetryMessageType.PublishRadioProperties:
                    message = new PublishRadioPropertiesMessage();
                    break;
                case TelemetryMessageType.SubscribeDeviceIdMappings:
                    message = new SubscribeDeviceIdMappingsMessage();
                    break;
                case TelemetryMessageType.SubscribeDevicePropertyMappings:
                    message = new SubscribeDevicePropertyMappingsMessage();
                    break;
                case TelemetryMessageType.PublishDeviceIdMappings:
                    message = new PublishDeviceIdMappingMessage();
                    break;
                case TelemetryMessageType.PublishDevicePropertyMappings:
                    // This is the only message built with the negotiated protocol version, so its
                    // layout presumably depends on it. Before validation, protocolVersion is
                    // whatever the caller passed.
                    message = new PublishDevicePropertyMappingsMessage(protocolVersion);
                    break;
                case TelemetryMessageType.Error:
                    message = new ErrorMessage();
                    break;
                default:
                    message = new UnrecognizedMessage(messageType);
                    break;
            }

            return message;
        }

        /// <summary>
        /// Decode the header information from the message - that is, the message type and fixed length.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="type">The type.</param>
        /// <returns>
        /// The number of bytes in the payload.
        /// </returns>
        internal static int DecodeHeader(ByteReader reader, out TelemetryMessageType type)
        {
            // The header is the message type followed by an Int32 payload length, which together
            // make up s_fixedHeaderSize. The length is returned without any check, so a negative
            // or oversized value passes straight to DecodePayload.
            type = reader.Read<TelemetryMessageType>();
            int length = reader.Read<int>();

            return length;
        }

        /// <summary>
        /// Gets the size of the fixed header.
        /// </summary>
        internal static int FixedHeaderSize
        {
            get
            {
                return s_fixedHeaderSize;
            }
        }
    }
}

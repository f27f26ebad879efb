namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Enumerates the valid types of telemetry messages.
    /// </summary>
    public enum TelemetryMessageType
    {
        // Special message

        /// <summary>
        /// Indicates an unrecognized message was received.
        /// </summary>
        Unrecognized = int.MinValue,

        // Messages sent by both parties.

        /// <summary>
        /// Indicates the message is an error message.
        /// </summary>
        Error = -1,

        /// <summary>
        /// Indicates the message contains protocol version numbers.
        /// </summary>
        ProtocolInformation = 0x00,

        /// <summary>
        /// Indicates the message is being used to verify the communications or convey a timestamp.
        /// </summary>
        Ping = 0x01,

        // Telemetry Keys

        /// <summary>
        /// Indicates the message is subscribing to telemetry keys decoded by the radio.
        /// </summary>
        SubscribeTelemetryKeys = 0x02,

        /// <summary>
        /// Indicates the message is publishing the telemetry keys decoded by the radio.
        /// </summary>
        PublishTelemetryKeys = 0x03,

        /// <summary>
        /// Indicates the message is a request for the subscriber's private key.
        /// </summary>
        RequestPCPrivate = 0x04,

        /// <summary>
        /// Indicates the message is providing the moderator's private key.
        /// </summary>
        ProvidePCPrivate = 0x05,

        // Radio Decode Engines

        /// <summary>
        /// Indicates the message is subscribing to remote radio decode engines published by the moderator.
        /// </summary>
        SubscribeRadios = 0x06,

        /// <summary>
        /// Indicates the message is publishing the remote radio decode engines to subscribers.
        /// </summary>
        PublishRadios = 0x07,

        /// <summary>
        /// Indicates this is a legacy request for data stream message.
        /// </summary>
        /// <remarks>This has been retained for backwards compatability with legacy subscribers.</remarks>
        LegacyRequestDataStream = 0x08,

        /// <summary>
        /// Indicates the message is providing the start of data stream for subscribers.
        /// </summary>
        StartOfDataStream = 0x09,

        /// <summary>
        /// The explicit codes run from 0x00 to 0x0F with no gaps and are grouped by purpose.
        /// Unrecognized uses int.MinValue and Error uses -1, so neither can collide with a real
        /// code. A new type needs a new unused value, because renumbering an existing member
        /// changes the code it maps to.
        /// </summary>
        PublishRadioProperties = 0x0A,

        // Moderator to subscribers.

        /// <summary>
        /// Indicates the message is subscribing to moderator's device Id mappings.
        /// </summary>
        SubscribeDeviceIdMappings = 0x0B,

        /// <summary>
        /// Indicates the message is providing the moderator's device Id mappings.
        /// </summary>
        PublishDeviceIdMappings = 0x0C,

        /// <summary>
        /// Indicates the message is requesting a data stream from the moderator.
        /// </summary>
        RequestDataStream = 0x0D,

        /// <summary>
        /// Indicates the message is subscribing to the moderator's device property mappings.
        /// </summary>
        SubscribeDevicePropertyMappings = 0x0E,

        /// <summary>
        /// Indicates the message is providing the moderator's device property mappings.
        /// </summary>
        PublishDevicePropertyMappings = 0x0F,
    }
}

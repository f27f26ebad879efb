namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message that requests the connecting source subscribe to a table of telemetry keys.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class SubscribeTelemetryKeysMessage : TelemetryMessage
    {
        /// <summary>
        /// Create a new telemetry keys subscription.
        /// </summary>
        public SubscribeTelemetryKeysMessage()
            : base(TelemetryMessageType.SubscribeTelemetryKeys)
        {
        }
    }
}

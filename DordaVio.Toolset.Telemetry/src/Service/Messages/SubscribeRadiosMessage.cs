namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message that requests the connecting source subscribe to list of available radios.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class SubscribeRadiosMessage : TelemetryMessage
    {
        /// <summary>
        /// Creates a new subscribe radios message.
        /// </summary>
        public SubscribeRadiosMessage()
            : base(TelemetryMessageType.SubscribeRadios)
        {
        }
    }
}

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Message indicating the start of a data stream. This is used to indicate that a data stream has
    /// started with no data available vs. no data stream at all. This keeps the displays clean and
    /// indicates where data is not flowing for some reason.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 class StartOfDataStreamMessage : TelemetryMessage
    {
        /// <summary>
        /// Creates a new start of data stream message.
        /// </summary>
        public StartOfDataStreamMessage()
            : base(TelemetryMessageType.StartOfDataStream)
        {
        }
    }
}

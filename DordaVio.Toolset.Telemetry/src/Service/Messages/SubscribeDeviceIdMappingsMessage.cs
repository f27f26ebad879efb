/*
 * Requests a subscription to device ID mappings; it overrides no payload handling, only setting
 * its message type.
 */
#region Using Directives

using DordaVio;

#endregion

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    internal sealed class SubscribeDeviceIdMappingsMessage : TelemetryMessage
    {
        public SubscribeDeviceIdMappingsMessage()
            : base(TelemetryMessageType.SubscribeDeviceIdMappings)
        {
        }
    }
}

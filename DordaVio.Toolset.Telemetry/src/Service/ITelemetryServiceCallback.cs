using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Callback interface for <see cref="TelemetryService"/> instances.
    /// </summary>
    public interface ITelemetryServiceCallback
    {
        /// <summary>
        /// The service is passed in so the implementer can read its current connections.
        /// </summary>
        void ConnectionsChanged(TelemetryService telemetryService);
    }
}

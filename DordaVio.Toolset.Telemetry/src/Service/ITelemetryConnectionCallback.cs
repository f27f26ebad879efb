/*
 * Receives the outcome of a telemetry connection: connected, disconnected, failed to connect, or
 * rejected because the protocol or its version does not match. Each call passes the connection.
 */
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Telemetry.Service
{
    public interface ITelemetryConnectionCallback
    {
        void OnConnected(TelemetryConnection connection);
        void OnDisconnected(TelemetryConnection connection);
        void OnConnectionFailed(TelemetryConnection connection);
        void OnProtocolMismatch(TelemetryConnection connection);
        void OnProtocolVersionMismatch(TelemetryConnection connection);
    }
}

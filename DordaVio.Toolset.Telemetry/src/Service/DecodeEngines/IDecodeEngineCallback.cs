/*
 * Lets a listener hear when a decode engine connects, disconnects, or changes its state, source
 * name or connection messages; each call passes the engine that raised it.
 */
namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Defines methods for Decode Engine callback implementers.
    /// </summary>
    public interface IDecodeEngineCallback
    {
        void OnConnected(DecodeEngine engine);
        void OnDisconnected(DecodeEngine engine);
        void OnStateChanged(DecodeEngine engine);
        void OnSourceNameChanged(DecodeEngine engine);
        void OnConnectionMessageChanged(DecodeEngine engine);
        void OnConnectionStatusMessageChanged(DecodeEngine engine);
    }
}

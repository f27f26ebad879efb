using DordaVio.Toolset.Telemetry.Service.Messages;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Defines interface for classes that desire callbacks from remote radio decode engines.
    /// </summary>
    public interface IRemoteRadioDecodeEngineCallback : IRadioDecodeEngineCallback
    {
        /// <summary>
        /// Raised only by a RemoteRadioDecodeEngine, on top of the radio and base engine events.
        /// </summary>
        void OnRemotePropertiesChanged(RemoteRadioDecodeEngine engine);
    }
}

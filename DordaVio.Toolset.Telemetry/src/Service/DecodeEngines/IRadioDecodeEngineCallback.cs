/*
 * Extends the decode engine callbacks with radio-specific notices: services, statistics channel
 * names, decoding activity, connected device, setup and logging information. Each call passes the
 * radio engine, so one implementer can receive both sets of calls.
 */
using DordaVio.Toolset.Telemetry.Service.Messages;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    public interface IRadioDecodeEngineCallback : IDecodeEngineCallback
    {
        void OnServicesChanged(RadioDecodeEngine engine);
        void OnStatisticsChannelNamesChanged(RadioDecodeEngine engine);
        void OnIsDecodingDataChanged(RadioDecodeEngine engine);
        void OnConnectedDeviceChanged(RadioDecodeEngine engine);
        void OnSetupInformationChanged(RadioDecodeEngine engine);
        void OnLoggingInformationChanged(RadioDecodeEngine engine);
    }
}

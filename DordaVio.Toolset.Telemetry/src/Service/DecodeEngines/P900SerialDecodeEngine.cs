/*
 * Binds the serial decode engine to a P900 radio: all reading, status and restart behaviour is
 * inherited, and the constructor only fixes the radio type and the connection name handed to the
 * base.
 */
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Provides a serial decode engine to decode telemetry from a P900 transmitter.
    /// </summary>
    public sealed class P900SerialDecodeEngine
        : SerialDecodeEngine
    {
        /// <summary>
        /// Only this assembly can construct it; passing Resources.P900Connection as the name sets
        /// the connection message, and the base opens the radio's port at once if one is
        /// configured.
        /// </summary>
        internal P900SerialDecodeEngine(P900SerialRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService)
            : base(radio, Resources.P900Connection, pcPrivateDataSetCache, channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        { }
    }
}

/*
 * Binds the serial decode engine to a P900-family P192S radio: all reading, status and restart
 * behaviour is inherited, and the constructor only fixes the radio type and the connection name
 * handed to the base.
 */
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Provides a serial decode engine to decode telemetry from a P192S transmitter.
    /// </summary>
    public sealed class P192SSerialDecodeEngine
        : SerialDecodeEngine
    {
        /// <summary>
        /// Only this assembly can construct it; the base throws ArgumentNullException for a null
        /// radio, subscribes to its setting changes and opens the configured port at once when one
        /// is set.
        /// </summary>
        internal P192SSerialDecodeEngine(P192SSerialRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService)
            : base(radio, Resources.P192SConnection, pcPrivateDataSetCache, channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        { }
    }
}

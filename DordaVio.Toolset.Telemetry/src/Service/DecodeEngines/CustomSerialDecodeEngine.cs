namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    using DordaVio.Toolset.Offload;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Telemetry.Properties;

    #region CustomSerialDecodeEngine

    /// <summary>
    /// <para>Represents a decode engine for a serial radio whose connection is defined by a serial
    /// port profile.</para>
    /// </summary>
    /// <seealso cref="SerialDecodeEngine" />
    public sealed class CustomSerialDecodeEngine : SerialDecodeEngine
    {
        #region Construction

        /// <summary>
        /// <para>Initializes a new <see cref="CustomSerialDecodeEngine" />.</para>
        /// </summary>
        /// <param name="radio">The radio this engine will decode data for.</param>
        /// <param name="pcPrivateDataSetCache">The cache of PC private data sets.</param>
        /// <param name="channelDatabase">The channel database that this decode engine will publish data
        /// to.</param>
        /// <param name="offloadOptions">The options for offloading decoded telemetry.</param>
        /// <param name="telemetryOptions">The telemetry options.</param>
        /// <param name="telemetryService">The telemetry service.</param>
        internal CustomSerialDecodeEngine(CustomSerialRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache,
            IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, 
            TelemetryService telemetryService) :
            base(radio, Resources.CustomSerialConnection, pcPrivateDataSetCache, channelDatabase, offloadOptions, 
            telemetryOptions, telemetryService)
        {
        }

        #endregion
    }

    #endregion
}

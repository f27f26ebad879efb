namespace DordaVio.Toolset.Telemetry.Service.Data
{
    using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;

    /// <summary>
    ///   A single channel of data transmitted from the telemetry server.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class ByteTelemetryChannel : TelemetryChannel<byte>
    {
        /// <summary>
        /// Creates a new instance of <see cref="ByteTelemetryChannel"/>.
        /// </summary>
        /// <param name="logger"> Telemetry logger.</param>
        /// <param name="sender"> Telemetry sender.</param>
        /// <param name="info"> A reference about the channel.</param>
        /// <param name="rate"> The sampling rate in Hertz.</param>
        public ByteTelemetryChannel(TelemetryLogger logger, TelemetrySender sender, TelemetryChannelInformation info, int rate)
            : base(DataType.U8, logger, sender, info, rate)
        {
        }

        /// <summary>
        /// Creates the data block, which can encode the block into a wire transmittable format.
        /// </summary>
        protected override ChannelDataBlock OnCreateDataBlock()
        {
            return new ByteChannelDataBlock(this.Information.Name, this.BlockStartTime, this.Interval, this.IsContinuous, this.m_data.ToArray());
        }
    }
}

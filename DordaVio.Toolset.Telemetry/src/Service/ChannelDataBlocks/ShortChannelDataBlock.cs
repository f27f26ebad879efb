using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of short samples.
    /// </summary>
    internal sealed class ShortChannelDataBlock : ChannelDataBlock
    {
        private readonly short[] m_data;

        public ShortChannelDataBlock(string name, long start, long interval, bool isContinuous, short[] data)
            : base(name, start, interval, isContinuous, data.Length)
        {
            m_data = data;
        }

        public override void Write(PdsFileWriter writer)
        {
            writer.AddChannelData(Name, Start, Interval, IsContinuous, m_data);
        }
    }
}

using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of double samples.
    /// </summary>
    internal sealed class DoubleChannelDataBlock : ChannelDataBlock
    {
        private readonly double[] m_data;

        public DoubleChannelDataBlock(string name, long start, long interval, bool isContinuous, double[] data)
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

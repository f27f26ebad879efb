using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of int samples.
    /// </summary>
    internal sealed class IntegerChannelDataBlock : ChannelDataBlock
    {
        private readonly int[] m_data;

        public IntegerChannelDataBlock(string name, long start, long interval, bool isContinuous, int[] data)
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

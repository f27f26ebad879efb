using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of uint samples.
    /// </summary>
    internal sealed class UnsignedIntegerChannelDataBlock : ChannelDataBlock
    {
        private readonly uint[] m_data;

        public UnsignedIntegerChannelDataBlock(string name, long start, long interval, bool isContinuous, uint[] data)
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

using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of sbyte samples.
    /// </summary>
    internal sealed class SignedByteChannelDataBlock : ChannelDataBlock
    {
        private readonly sbyte[] m_data;

        public SignedByteChannelDataBlock(string name, long start, long interval, bool isContinuous, sbyte[] data)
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

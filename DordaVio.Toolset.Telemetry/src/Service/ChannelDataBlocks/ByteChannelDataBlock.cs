using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of byte samples.
    /// </summary>
    internal sealed class ByteChannelDataBlock : ChannelDataBlock
    {
        private readonly byte[] m_data;

        public ByteChannelDataBlock(string name, long start, long interval, bool isContinuous, byte[] data)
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

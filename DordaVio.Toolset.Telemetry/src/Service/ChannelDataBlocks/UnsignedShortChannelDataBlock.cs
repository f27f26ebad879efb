using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of ushort samples.
    /// </summary>
    internal sealed class UnsignedShortChannelDataBlock : ChannelDataBlock
    {
        private readonly ushort[] m_data;

        public UnsignedShortChannelDataBlock(string name, long start, long interval, bool isContinuous, ushort[] data)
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

using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A block of float samples.
    /// </summary>
    internal sealed class FloatChannelDataBlock : ChannelDataBlock
    {
        private readonly float[] m_data;

        public FloatChannelDataBlock(string name, long start, long interval, bool isContinuous, float[] data)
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

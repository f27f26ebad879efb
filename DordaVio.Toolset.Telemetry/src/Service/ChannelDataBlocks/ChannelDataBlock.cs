using System;
using DordaVio.DataAccess;

namespace DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks
{
    /// <summary>
    /// A run of equally spaced samples of one channel, taken from the channel's buffer to be
    /// written into a data file. Times are PDS ticks.
    /// </summary>
    internal abstract class ChannelDataBlock
    {
        protected ChannelDataBlock(string name, long start, long interval, bool isContinuous, int count)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            Name = name;
            Start = start;
            Interval = interval;
            IsContinuous = isContinuous;
            Count = count;
        }

        public string Name { get; }

        /// <summary>
        /// Gets the time of the first sample.
        /// </summary>
        public long Start { get; }

        public long Interval { get; }

        /// <summary>
        /// Gets a value indicating whether the block follows on from the previous one without a
        /// gap.
        /// </summary>
        public bool IsContinuous { get; }

        public int Count { get; }

        /// <summary>
        /// Gets the time of the last sample.
        /// </summary>
        public long End => Start + ((Count - 1) * Interval);

        /// <summary>
        /// Writes the samples into the data file.
        /// </summary>
        public abstract void Write(PdsFileWriter writer);
    }
}

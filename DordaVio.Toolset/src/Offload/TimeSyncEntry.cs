using System.Diagnostics;
using System.Linq;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// A TimeSyncEntry is a pair of a secondary and primary time at a particular moment in time
    /// </summary>
    [DebuggerDisplay("{SecondaryTime} -> {PrimaryTime}")]
    public sealed class TimeSyncEntry
    {
        /// <summary>
        /// Construct a TimeSyncEntry with a time from a secondary and primary device
        /// </summary>
        /// <param name="secondaryTime"></param>
        /// <param name="primaryTime"></param>
        public TimeSyncEntry(long secondaryTime, long primaryTime)
        {
            // No relation between the two times is checked, so the offset PrimaryTime minus
            // SecondaryTime may be negative. Neither value can change after construction.
            this.SecondaryTime = secondaryTime;
            this.PrimaryTime = primaryTime;
        }

        /// <summary>
        /// Get the secondary time
        /// </summary>
        public long SecondaryTime { get; private set; }

        /// <summary>
        /// Get the primary time
        /// </summary>
        public long PrimaryTime { get; private set; }
    }
}

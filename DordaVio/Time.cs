namespace DordaVio
{
    using System;

    /// <summary>
    /// The time bases the suite converts between: devices count seconds (and 32.32 fixed-point
    /// partial seconds) from the UNIX epoch, while logged data counts 100 ns ticks from the PDS
    /// epoch.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Gets the UNIX epoch, January 1, 1970 00:00:00 UTC, from which devices count.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Gets the PDS epoch, January 1, 1990 00:00:00 UTC, from which logged data counts ticks.
        /// </summary>
        public static readonly DateTime PdsEpoch = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Gets the number of seconds from the UNIX epoch to the PDS epoch: a device second minus
        /// this value is a PDS second.
        /// </summary>
        public static long EpochTimeDifferenceSeconds
        {
            get { return (long)(PdsEpoch - UnixEpoch).TotalSeconds; }
        }

        /// <summary>
        /// Converts a device time in 32.32 fixed point (upper 32 bits are UNIX seconds, lower 32
        /// bits fractions of a second) to PDS ticks.
        /// </summary>
        public static long PartialSecondsToPdsTime(ulong partialSeconds)
        {
            long seconds = (long)(partialSeconds >> 32) - EpochTimeDifferenceSeconds;
            ulong fraction = partialSeconds & 0xffffffffUL;
            return (seconds * TimeSpan.TicksPerSecond) + (long)((fraction * (ulong)TimeSpan.TicksPerSecond) >> 32);
        }

        /// <summary>
        /// Converts a time to PDS ticks.
        /// </summary>
        public static long ToPdsTicks(this DateTime time)
        {
            return time.ToUniversalTime().Ticks - PdsEpoch.Ticks;
        }
    }
}

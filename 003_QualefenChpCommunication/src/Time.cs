using System;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Time values shared by the device protocol, whose clocks count seconds from the UNIX epoch.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Gets the UNIX epoch, January 1, 1970 00:00:00 UTC.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}

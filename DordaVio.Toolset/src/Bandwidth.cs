using System;
using System.Globalization;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Formats data rates (bytes per second) for display, e.g. "1.5 kB/s".
    /// </summary>
    public static class Bandwidth
    {
        private static readonly string[] s_units = { "B/s", "kB/s", "MB/s", "GB/s" };

        /// <summary>
        /// Formats a rate in the largest unit (steps of 1000) that keeps it at 1 or more.
        /// </summary>
        public static string Format(long bytesPerSecond)
        {
            double value = bytesPerSecond;
            int unit = 0;
            while (Math.Abs(value) >= 1000 && unit < s_units.Length - 1)
            {
                value /= 1000;
                unit++;
            }

            return string.Format(CultureInfo.CurrentCulture, unit == 0 ? "{0:0} {1}" : "{0:0.#} {1}", value, s_units[unit]);
        }

        /// <summary>
        /// Formats the rate used, optionally with the rate available ("used of available") and the share of it used
        /// (" (12%)").
        /// </summary>
        public static string Format(long used, long available, bool includeAvailable, bool includePercentage)
        {
            string text = Format(used);
            if (includeAvailable)
                text = string.Format(CultureInfo.CurrentCulture, "{0} of {1}", text, Format(available));
            if (includePercentage && available > 0)
                text = string.Format(CultureInfo.CurrentCulture, "{0} ({1:0}%)", text, 100.0 * used / available);
            return text;
        }
    }
}

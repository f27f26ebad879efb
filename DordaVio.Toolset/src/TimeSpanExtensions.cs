using System;
using System.IO;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Reads and writes <see cref="TimeSpan"/> values as their tick count. Kept beside
    /// <see cref="EnumExtensions"/> so that, in the same lookup scope, this overload is chosen over
    /// the generic enum writer.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Writes the time span as a 64-bit tick count.
        /// </summary>
        public static void Write(this BinaryWriter writer, TimeSpan value)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.Write(value.Ticks);
        }

        /// <summary>
        /// Reads a time span written by <see cref="Write(BinaryWriter, TimeSpan)"/>.
        /// </summary>
        public static TimeSpan ReadTimeSpan(this BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            return TimeSpan.FromTicks(reader.ReadInt64());
        }
    }
}

using System;
using System.IO;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// Copies part of a stream.
    /// </summary>
    internal static class StreamExtensions
    {
        /// <summary>
        /// Copies <paramref name="count"/> bytes from the stream's position, or fewer if it ends
        /// first.
        /// </summary>
        public static void CopySectionTo(this Stream source, Stream destination, long count)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            byte[] buffer = new byte[81920];
            while (count > 0)
            {
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                    break;

                destination.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}

namespace DordaVio
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Copies, compares and hashes streams.
    /// </summary>
    public static class StreamExtensions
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

        /// <summary>
        /// Determines whether two memory streams hold the same bytes.
        /// </summary>
        public static bool EqualTo(this MemoryStream stream, MemoryStream other)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            if (other == null)
                return false;

            if (stream.Length != other.Length)
                return false;

            byte[] bytes = stream.ToArray();
            byte[] otherBytes = other.ToArray();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != otherBytes[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a hash (the hexadecimal SHA-1) of all the bytes of the stream, whatever its position; the position is
        /// left at the end.
        /// </summary>
        public static string GetHashCode(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            stream.Position = 0;
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(stream);
            }

            var text = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                text.Append(b.ToString("x2"));
            }

            return text.ToString();
        }
    }
}

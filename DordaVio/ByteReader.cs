using System.IO;
using System.Text;

namespace DordaVio
{
    /// <summary>
    /// The toolset's byte reader: a <see cref="ByteStreamReader"/> (so it goes wherever one is
    /// expected) that also reads UTF-16 strings, in the reader's byte order.
    /// </summary>
    public class ByteReader : ByteStreamReader
    {
        /// <summary>
        /// Initializes a new reader over <paramref name="stream"/>.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="isLittleEndian">True if multi-byte values are little-endian, false for big-endian (network order).</param>
        /// <param name="leaveOpen">True to leave the stream open when the reader is disposed.</param>
        public ByteReader(Stream stream, bool isLittleEndian = true, bool leaveOpen = false)
            : base(stream, isLittleEndian, leaveOpen)
        {
        }

        /// <summary>
        /// Reads a UTF-16 string held in a fixed field of <paramref name="length"/> characters
        /// (two bytes each); the text ends at the first null character.
        /// </summary>
        public string ReadUtf16String(int length)
        {
            string text = Utf16.GetString(ReadExactly(2 * length));
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// Reads UTF-16 characters up to and including a null character; the terminator is not
        /// part of the result.
        /// </summary>
        public string ReadNullTerminatedUtf16String()
        {
            var text = new StringBuilder();
            char c;
            while ((c = (char)Read<ushort>()) != '\0')
            {
                text.Append(c);
            }
            return text.ToString();
        }

        private Encoding Utf16
        {
            get { return IsLittleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode; }
        }
    }
}

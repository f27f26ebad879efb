using System;
using System.IO;
using System.Text;

namespace DordaVio
{
    /// <summary>
    /// The toolset's byte writer: a <see cref="ByteStreamWriter"/> (so it goes wherever one is
    /// expected) that also writes UTF-16 strings, in the writer's byte order.
    /// </summary>
    public class ByteWriter : ByteStreamWriter
    {
        /// <summary>
        /// Initializes a new writer over <paramref name="stream"/>.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="isLittleEndian">True if multi-byte values are little-endian, false for big-endian (network order).</param>
        /// <param name="leaveOpen">True to leave the stream open when the writer is disposed.</param>
        public ByteWriter(Stream stream, bool isLittleEndian = true, bool leaveOpen = false)
            : base(stream, isLittleEndian, leaveOpen)
        {
        }

        /// <summary>
        /// Writes <paramref name="value"/> as UTF-16 into a fixed field of exactly
        /// <paramref name="length"/> characters (two bytes each): a shorter text is padded with
        /// null characters, a longer one is cut. A null text fills the field with nulls.
        /// </summary>
        public void WriteUtf16String(string value, int length)
        {
            var field = new byte[2 * length];
            byte[] text = Utf16.GetBytes(value ?? string.Empty);
            Array.Copy(text, field, Math.Min(text.Length, field.Length));
            Stream.Write(field, 0, field.Length);
        }

        /// <summary>
        /// Writes <paramref name="value"/> as UTF-16 followed by a null character.
        /// </summary>
        public void WriteNullTerminatedUtf16String(string value)
        {
            WriteRawBytes(Utf16.GetBytes(value ?? string.Empty));
            Write((ushort)0);
        }

        private Encoding Utf16
        {
            get { return IsLittleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode; }
        }
    }
}

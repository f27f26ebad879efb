namespace DordaVio
{
    using System;
    using System.Collections;
    using System.IO;

    /// <summary>
    /// Reads and writes the framework types the persisted formats hold: a <see cref="Guid"/> as
    /// its 16 bytes, a <see cref="Version"/> as four Int32 parts (-1 for a part not given), a
    /// <see cref="DateTime"/> as the Int64 of <see cref="DateTime.ToBinary"/> (kind kept) and a
    /// <see cref="BitArray"/> as its Int32 length followed by its bits packed in bytes.
    /// </summary>
    public static class BinaryReaderExtensions
    {
        public static Guid ReadGuid(this BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            return new Guid(ReadExactly(reader, 16));
        }

        public static void Write(this BinaryWriter writer, Guid value)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.Write(value.ToByteArray());
        }

        public static Version ReadVersion(this BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            int major = reader.ReadInt32();
            int minor = reader.ReadInt32();
            int build = reader.ReadInt32();
            int revision = reader.ReadInt32();
            if (build < 0)
                return new Version(major, minor);
            if (revision < 0)
                return new Version(major, minor, build);
            return new Version(major, minor, build, revision);
        }

        public static void Write(this BinaryWriter writer, Version value)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            writer.Write(value.Major);
            writer.Write(value.Minor);
            writer.Write(value.Build);
            writer.Write(value.Revision);
        }

        public static DateTime ReadDateTime(this BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            return DateTime.FromBinary(reader.ReadInt64());
        }

        public static void Write(this BinaryWriter writer, DateTime value)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.Write(value.ToBinary());
        }

        /// <summary>
        /// Reads a date and time written by <see cref="Write(BinaryWriter, DateTime, bool)"/>: with
        /// <paramref name="asUniversalTime"/> the value was kept as UTC and is given back as local time.
        /// </summary>
        public static DateTime ReadDateTime(this BinaryReader reader, bool asUniversalTime)
        {
            DateTime value = ReadDateTime(reader);
            return asUniversalTime ? value.ToLocalTime() : value;
        }

        /// <summary>
        /// Writes a date and time; with <paramref name="asUniversalTime"/> it is kept as UTC.
        /// </summary>
        public static void Write(this BinaryWriter writer, DateTime value, bool asUniversalTime)
        {
            Write(writer, asUniversalTime ? value.ToUniversalTime() : value);
        }

        public static BitArray ReadBitArray(this BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            int length = reader.ReadInt32();
            if (length < 0)
                throw new InvalidDataException("A bit array cannot have a negative length.");

            var bits = new BitArray(ReadExactly(reader, (length + 7) / 8));
            bits.Length = length;
            return bits;
        }

        public static void Write(this BinaryWriter writer, BitArray value)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            var bytes = new byte[(value.Length + 7) / 8];
            value.CopyTo(bytes, 0);
            writer.Write(value.Length);
            writer.Write(bytes);
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            return bytes;
        }
    }
}

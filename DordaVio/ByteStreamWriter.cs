using System;
using System.IO;
using System.Net;
using System.Text;

namespace DordaVio
{
    /// <summary>
    /// Writes typed values to a stream in a given byte order. Values go straight to the stream,
    /// so callers may move the stream's position between writes (e.g. to fill in a length).
    /// </summary>
    public class ByteStreamWriter : IDisposable
    {
        private readonly bool m_selfManaged;

        /// <summary>
        /// Initializes a new writer over <paramref name="stream"/>.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="isLittleEndian">True if multi-byte values are little-endian, false for big-endian (network order).</param>
        /// <param name="self_managed">True if the caller manages the stream's lifetime, so disposing the writer leaves it open.</param>
        public ByteStreamWriter(Stream stream, bool isLittleEndian = true, bool self_managed = false)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            Stream = stream;
            IsLittleEndian = isLittleEndian;
            m_selfManaged = self_managed;
        }

        /// <summary>
        /// Gets the underlying stream.
        /// </summary>
        public Stream Stream { get; }

        /// <summary>
        /// Gets whether multi-byte values are written in little-endian order.
        /// </summary>
        public bool IsLittleEndian { get; }

        /// <summary>
        /// Writes a value of a primitive type (bool as one byte, byte, sbyte, 16/32/64-bit
        /// integers, float, double) or of an enum, which is written as its underlying type.
        /// </summary>
        public void Write<T>(T value) where T : struct
        {
            Type type = typeof(T);
            object boxed = type.IsEnum ? Convert.ChangeType(value, Enum.GetUnderlyingType(type)) : value;
            switch (Type.GetTypeCode(boxed.GetType()))
            {
                case TypeCode.Boolean:
                    Stream.WriteByte((bool)boxed ? (byte)1 : (byte)0);
                    break;
                case TypeCode.Byte:
                    Stream.WriteByte((byte)boxed);
                    break;
                case TypeCode.SByte:
                    Stream.WriteByte(unchecked((byte)(sbyte)boxed));
                    break;
                case TypeCode.Int16:
                    WriteOrdered(BitConverter.GetBytes((short)boxed));
                    break;
                case TypeCode.UInt16:
                    WriteOrdered(BitConverter.GetBytes((ushort)boxed));
                    break;
                case TypeCode.Int32:
                    WriteOrdered(BitConverter.GetBytes((int)boxed));
                    break;
                case TypeCode.UInt32:
                    WriteOrdered(BitConverter.GetBytes((uint)boxed));
                    break;
                case TypeCode.Int64:
                    WriteOrdered(BitConverter.GetBytes((long)boxed));
                    break;
                case TypeCode.UInt64:
                    WriteOrdered(BitConverter.GetBytes((ulong)boxed));
                    break;
                case TypeCode.Single:
                    WriteOrdered(BitConverter.GetBytes((float)boxed));
                    break;
                case TypeCode.Double:
                    WriteOrdered(BitConverter.GetBytes((double)boxed));
                    break;
                default:
                    throw new NotSupportedException("Cannot write a value of type " + type.FullName);
            }
        }

        /// <summary>
        /// Writes <paramref name="value"/> as ASCII into a fixed field of exactly
        /// <paramref name="length"/> bytes: a shorter text is padded with null bytes, a longer
        /// one is cut. A null text fills the field with null bytes.
        /// </summary>
        public void WriteAsciiString(string value, int length)
        {
            var field = new byte[length];
            byte[] text = Encoding.ASCII.GetBytes(value ?? string.Empty);
            Array.Copy(text, field, Math.Min(text.Length, length));
            Stream.Write(field, 0, length);
        }

        /// <summary>
        /// Writes <paramref name="value"/> as ASCII preceded by its length in bytes as a 32-bit
        /// unsigned value. A null text is written as an empty one.
        /// </summary>
        public void WriteAsciiString(string value)
        {
            WriteRawBytesWithLength(Encoding.ASCII.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Writes <paramref name="value"/> as ASCII followed by a null byte.
        /// </summary>
        public void WriteNullTerminatedAsciiString(string value)
        {
            WriteRawBytes(Encoding.ASCII.GetBytes(value ?? string.Empty));
            Stream.WriteByte(0);
        }

        /// <summary>
        /// Writes the bytes as they are.
        /// </summary>
        public void WriteRawBytes(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            Stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the length of <paramref name="data"/> as a 32-bit unsigned value, then the bytes.
        /// </summary>
        public void WriteRawBytesWithLength(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            Write((uint)data.Length);
            Stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the address bytes of <paramref name="address"/> in network byte order.
        /// </summary>
        public void WriteIPAddressInNetworkByteOrder(IPAddress address)
        {
            WriteRawBytes(address.GetAddressBytes());
        }

        /// <summary>
        /// Writes a 16-bit IP port in network (big-endian) byte order.
        /// </summary>
        public void WriteIPPortInNetworkByteOrder(ushort port)
        {
            Stream.WriteByte((byte)(port >> 8));
            Stream.WriteByte((byte)port);
        }

        /// <summary>
        /// Closes the stream unless the caller manages it.
        /// </summary>
        public void Dispose()
        {
            if (!m_selfManaged)
            {
                Stream.Dispose();
            }
        }

        /// <summary>
        /// Writes the bytes of a value, given in the machine's order, in this writer's order.
        /// </summary>
        protected void WriteOrdered(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian != IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            Stream.Write(bytes, 0, bytes.Length);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Text;

namespace DordaVio
{
    /// <summary>
    /// Reads typed values from a stream in a given byte order. Values are read straight from the
    /// stream without read-ahead, so the stream's position is always just past the last value.
    /// </summary>
    public class ByteStreamReader : IDisposable
    {
        private readonly bool m_selfManaged;

        /// <summary>
        /// Initializes a new reader over <paramref name="stream"/>.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="isLittleEndian">True if multi-byte values are little-endian, false for big-endian (network order).</param>
        /// <param name="self_managed">True if the caller manages the stream's lifetime, so disposing the reader leaves it open.</param>
        public ByteStreamReader(Stream stream, bool isLittleEndian = true, bool self_managed = false)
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
        /// Gets whether multi-byte values are read in little-endian order.
        /// </summary>
        public bool IsLittleEndian { get; }

        /// <summary>
        /// Reads a value of a primitive type (bool, byte, sbyte, 16/32/64-bit integers, float,
        /// double) or of an enum, which is read as its underlying type.
        /// </summary>
        public T Read<T>() where T : struct
        {
            Type type = typeof(T);
            Type valueType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            object value;
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean:
                    value = ReadExactly(1)[0] != 0;
                    break;
                case TypeCode.Byte:
                    value = ReadExactly(1)[0];
                    break;
                case TypeCode.SByte:
                    value = unchecked((sbyte)ReadExactly(1)[0]);
                    break;
                case TypeCode.Int16:
                    value = BitConverter.ToInt16(ReadOrdered(2), 0);
                    break;
                case TypeCode.UInt16:
                    value = BitConverter.ToUInt16(ReadOrdered(2), 0);
                    break;
                case TypeCode.Int32:
                    value = BitConverter.ToInt32(ReadOrdered(4), 0);
                    break;
                case TypeCode.UInt32:
                    value = BitConverter.ToUInt32(ReadOrdered(4), 0);
                    break;
                case TypeCode.Int64:
                    value = BitConverter.ToInt64(ReadOrdered(8), 0);
                    break;
                case TypeCode.UInt64:
                    value = BitConverter.ToUInt64(ReadOrdered(8), 0);
                    break;
                case TypeCode.Single:
                    value = BitConverter.ToSingle(ReadOrdered(4), 0);
                    break;
                case TypeCode.Double:
                    value = BitConverter.ToDouble(ReadOrdered(8), 0);
                    break;
                default:
                    throw new NotSupportedException("Cannot read a value of type " + type.FullName);
            }
            return type.IsEnum ? (T)Enum.ToObject(type, value) : (T)value;
        }

        /// <summary>
        /// Reads an ASCII string held in a fixed field of <paramref name="length"/> bytes; the
        /// text ends at the first null byte.
        /// </summary>
        public string ReadAsciiString(int length)
        {
            return DecodeAscii(ReadExactly(length));
        }

        /// <summary>
        /// Reads an ASCII string preceded by its length in bytes as a 32-bit unsigned value.
        /// </summary>
        public string ReadAsciiString()
        {
            return DecodeAscii(ReadExactly(checked((int)Read<uint>())));
        }

        /// <summary>
        /// Reads ASCII bytes up to and including a null terminator; the terminator is not part of
        /// the result.
        /// </summary>
        public string ReadNullTerminatedAsciiString()
        {
            var bytes = new MemoryStream();
            byte b;
            while ((b = ReadExactly(1)[0]) != 0)
            {
                bytes.WriteByte(b);
            }
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Fills <paramref name="buffer"/> with the next bytes of the stream.
        /// </summary>
        public void ReadRawBytes(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            Fill(buffer);
        }

        /// <summary>
        /// Reads a block of bytes preceded by its length as a 32-bit unsigned value.
        /// </summary>
        public byte[] ReadRawBytes()
        {
            return ReadExactly(checked((int)Read<uint>()));
        }

        /// <summary>
        /// Reads a 4-byte IPv4 address, which is always in network byte order.
        /// </summary>
        public IPAddress ReadIPAddressInNetworkByteOrder()
        {
            return new IPAddress(ReadExactly(4));
        }

        /// <summary>
        /// Reads a 16-bit IP port, which is always in network (big-endian) byte order.
        /// </summary>
        public ushort ReadIPPortFromNetworkByteOrder()
        {
            byte[] bytes = ReadExactly(2);
            return (ushort)((bytes[0] << 8) | bytes[1]);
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
        /// Reads exactly <paramref name="count"/> bytes.
        /// </summary>
        /// <exception cref="EndOfStreamException">The stream ends first.</exception>
        protected byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            Fill(buffer);
            return buffer;
        }

        /// <summary>
        /// Reads <paramref name="count"/> bytes of a value and puts them in the machine's order,
        /// ready for <see cref="BitConverter"/>.
        /// </summary>
        protected byte[] ReadOrdered(int count)
        {
            byte[] bytes = ReadExactly(count);
            if (BitConverter.IsLittleEndian != IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        private void Fill(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = Stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
        }

        private static string DecodeAscii(byte[] bytes)
        {
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }
    }
}

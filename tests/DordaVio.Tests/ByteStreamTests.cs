using System;
using System.IO;
using System.Net;
using Xunit;

namespace DordaVio.Tests
{
    public class ByteStreamTests
    {
        private enum Code : uint
        {
            Big = 0xFFFFFFF0,
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ValuesAndProtocolFormsRoundTripInBothByteOrders(bool isLittleEndian)
        {
            var stream = new MemoryStream();
            var writer = new ByteStreamWriter(stream, isLittleEndian);
            writer.Write(-5);
            writer.Write((ushort)0xABCD);
            writer.Write(0x0102030405060708UL);
            writer.Write(1.5f);
            writer.Write(true);
            writer.Write(Code.Big);
            writer.WriteAsciiString("name", 28);
            writer.WriteAsciiString("C:\\data\\file.dat");
            writer.WriteRawBytesWithLength(new byte[] { 9, 8, 7 });
            writer.WriteIPAddressInNetworkByteOrder(IPAddress.Parse("127.0.0.5"));
            writer.WriteIPPortInNetworkByteOrder(50123);
            writer.WriteNullTerminatedAsciiString("octet");

            stream.Position = 0;
            var reader = new ByteStreamReader(stream, isLittleEndian);
            Assert.Equal(-5, reader.Read<int>());
            Assert.Equal((ushort)0xABCD, reader.Read<ushort>());
            Assert.Equal(0x0102030405060708UL, reader.Read<ulong>());
            Assert.Equal(1.5f, reader.Read<float>());
            Assert.True(reader.Read<bool>());
            Assert.Equal(Code.Big, reader.Read<Code>());
            Assert.Equal("name", reader.ReadAsciiString(28));
            Assert.Equal("C:\\data\\file.dat", reader.ReadAsciiString());
            Assert.Equal(new byte[] { 9, 8, 7 }, reader.ReadRawBytes());
            Assert.Equal(IPAddress.Parse("127.0.0.5"), reader.ReadIPAddressInNetworkByteOrder());
            Assert.Equal(50123, reader.ReadIPPortFromNetworkByteOrder());
            Assert.Equal("octet", reader.ReadNullTerminatedAsciiString());
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void ByteOrderAppliesToValuesButPortsAndAddressesStayInNetworkOrder()
        {
            var little = new MemoryStream();
            var writer = new ByteStreamWriter(little, isLittleEndian: true);
            writer.Write(0x01020304);
            writer.WriteIPPortInNetworkByteOrder(0x1234);
            writer.WriteIPAddressInNetworkByteOrder(IPAddress.Parse("127.0.0.1"));
            Assert.Equal(new byte[] { 4, 3, 2, 1, 0x12, 0x34, 127, 0, 0, 1 }, little.ToArray());

            var big = new MemoryStream();
            new ByteStreamWriter(big, isLittleEndian: false).Write(0x01020304);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, big.ToArray());
        }

        [Fact]
        public void FixedLengthAsciiFieldIsPaddedOrCutToItsLength()
        {
            var stream = new MemoryStream();
            var writer = new ByteStreamWriter(stream, false);
            writer.WriteAsciiString("ab", 4);
            writer.WriteAsciiString("abcdef", 4);
            writer.WriteAsciiString(null, 2);
            Assert.Equal(new byte[] { 97, 98, 0, 0, 97, 98, 99, 100, 0, 0 }, stream.ToArray());
        }

        [Fact]
        public void LengthPrefixedAsciiHasA32BitLengthInTheStreamByteOrder()
        {
            var stream = new MemoryStream();
            new ByteStreamWriter(stream, false).WriteAsciiString("ab");
            Assert.Equal(new byte[] { 0, 0, 0, 2, 97, 98 }, stream.ToArray());
        }

        [Fact]
        public void ByteReaderAndWriterRoundTripUtf16StringsAndServeAsStreamClasses()
        {
            var stream = new MemoryStream();
            var writer = new ByteWriter(stream, false);
            writer.WriteUtf16String("Radio", 8);
            writer.WriteNullTerminatedUtf16String("Kommentar é");
            writer.Write(7u);
            Assert.Equal(16 + 24 + 4, stream.Length);
            Assert.Equal((byte)'R', stream.ToArray()[1]);

            stream.Position = 0;
            var reader = new ByteReader(stream, false);
            Assert.Equal("Radio", reader.ReadUtf16String(8));
            Assert.Equal("Kommentar é", reader.ReadNullTerminatedUtf16String());
            ByteStreamReader baseReader = reader;
            Assert.Equal(7u, baseReader.Read<uint>());
        }

        [Fact]
        public void ReadingPastTheEndThrows()
        {
            var reader = new ByteStreamReader(new MemoryStream(new byte[] { 1, 2 }), true);
            Assert.Throws<EndOfStreamException>(() => reader.Read<int>());
        }
    }
}

using System.IO;
using DordaVio;
using Qualefen.Chp.Communication.DataSets.Messages;
using Xunit;

namespace Qualefen.Chp.Communication.Tests
{
    public class DataSetMessageTests
    {
        private static byte[] Serialize(DataSetMessage message, bool isLittleEndian)
        {
            var stream = new MemoryStream();
            message.Serialize(new ByteStreamWriter(stream, isLittleEndian));
            return stream.ToArray();
        }

        private static DataSetMessage Parse(byte[] bytes, bool isLittleEndian)
        {
            return DataSetMessageFactory.FromStream(new ByteStreamReader(new MemoryStream(bytes), isLittleEndian));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoredDataSetComesBackWithTheSameNameAndBytes(bool isLittleEndian)
        {
            var store = new StoreDataSetMessage { DataSetName = "Engine map" };
            store.SetData(new byte[] { 1, 2, 3, 250, 0, 7 });

            byte[] bytes = Serialize(store, isLittleEndian);

            // The socket handler sizes the message from its 36-byte header.
            var header = new byte[DataSetMessage.HeaderLengthBytes];
            System.Array.Copy(bytes, header, header.Length);
            Assert.Equal((uint)(bytes.Length - header.Length), DataSetMessage.GetBodyLengthBytes(header, isLittleEndian));

            var parsed = Assert.IsType<StoreDataSetMessage>(Parse(bytes, isLittleEndian));
            Assert.Equal("Engine map", parsed.DataSetName);
            Assert.Equal(store.GetData(), parsed.GetData());
        }

        [Fact]
        public void RetrieveOfAMissingDataSetAnswersWithFileNotFound()
        {
            var reply = new RetrievedDataSetMessage { DataSetName = "Absent", ErrorCode = OSError.FileNotFound };

            var parsed = Assert.IsType<RetrievedDataSetMessage>(Parse(Serialize(reply, true), true));

            Assert.Equal("Absent", parsed.DataSetName);
            Assert.Equal(OSError.FileNotFound, parsed.ErrorCode);
            Assert.Empty(parsed.GetData());
        }

        [Fact]
        public void ProtectedAndDynamicVariantsKeepTheirOwnType()
        {
            Assert.IsType<RetrieveProtectedDataSetMessage>(Parse(Serialize(new RetrieveProtectedDataSetMessage { DataSetName = "P" }, true), true));
            Assert.IsType<StoreDynamicDataSetMessage>(Parse(Serialize(new StoreDynamicDataSetMessage { DataSetName = "D" }, true), true));
        }

        [Fact]
        public void UnknownMessageIsSkippedSoTheNextOneStillReads()
        {
            var stream = new MemoryStream();
            var writer = new ByteStreamWriter(stream, true);
            writer.WriteAsciiString("FUTURE", 32);
            writer.Write(3u);
            writer.WriteRawBytes(new byte[] { 9, 9, 9 });
            new CheckedDataSetMessage { DataSetName = "Next", Checksum = 0xCAFE }.Serialize(writer);
            stream.Position = 0;
            var reader = new ByteStreamReader(stream, true);

            Assert.IsType<UnrecognizedDataSetMessage>(DataSetMessageFactory.FromStream(reader));
            var next = Assert.IsType<CheckedDataSetMessage>(DataSetMessageFactory.FromStream(reader));
            Assert.Equal(0xCAFEu, next.Checksum);
        }
    }
}

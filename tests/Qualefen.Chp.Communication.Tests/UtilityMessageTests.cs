using System;
using System.IO;
using DordaVio;
using Qualefen.Chp.Communication.OSMessages;
using Xunit;

namespace Qualefen.Chp.Communication.Tests
{
    public class UtilityMessageTests
    {
        private static UtilityMessage RoundTrip(UtilityMessage message)
        {
            var stream = new MemoryStream();
            message.Serialize(new ByteStreamWriter(stream, true));
            stream.Position = 0;
            return UtilityMessageFactory.Deserialize(new ByteStreamReader(stream, true));
        }

        [Fact]
        public void RenameCarriesTheNewName()
        {
            var parsed = Assert.IsType<RenameMessage>(RoundTrip(new RenameMessage { Name = "Pit lane" }));
            Assert.Equal("Pit lane", parsed.Name);
        }

        [Fact]
        public void MessageWithAnIdAboveTheSignedRangeIsUnknown()
        {
            var bytes = new byte[] { 1, 0, 0, 0x80 };

            Assert.Null(UtilityMessageFactory.Deserialize(new ByteStreamReader(new MemoryStream(bytes), true)));
        }

        [Fact]
        public void AcknowledgementAnswersOnlyTheRequestItNames()
        {
            var ack = Assert.IsType<AcknowledgementMessage>(RoundTrip(
                new AcknowledgementMessage { RequestedOperation = UtilityMessageId.Rename, ErrorCode = OSError.Success }));

            Assert.True(ack.IsResponseFor(UtilityMessageId.Rename));
            Assert.False(ack.IsResponseFor(UtilityMessageId.SetTime));
            Assert.Equal(OSError.None, ack.ErrorCode);
        }

        [Fact]
        public void TimeReplyAnswersGetTimeWithTheDeviceClock()
        {
            var time = new DateTime(2024, 5, 17, 14, 3, 9, DateTimeKind.Utc);

            var reply = Assert.IsType<GetTimeResponseMessage>(RoundTrip(new GetTimeResponseMessage { Time = time }));

            Assert.Equal(time, reply.Time);
            Assert.True(reply.IsResponseFor(UtilityMessageId.GetTime));
        }
    }
}

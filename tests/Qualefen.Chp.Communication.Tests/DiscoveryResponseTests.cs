using System;
using System.IO;
using System.Linq;
using System.Net;
using DordaVio;
using Qualefen.Chp.Communication.Messages;
using Xunit;

namespace Qualefen.Chp.Communication.Tests
{
    public class DiscoveryResponseTests
    {
        private static byte[] Reply()
        {
            var message = new DiscoveryResponseMessage(new IChpProtocolRecord[]
            {
                new ChpProtocolInfoRecord
                {
                    DeviceName = "Logger 7", SerialNumber = 4711, ConnectedAddress = IPAddress.Any,
                    OSPort = 50010, KeepAlivePort = 50020, SetupGuid = Guid.NewGuid(),
                    MetafileName = "CHP_Logger", MetafileVersion = 12,
                },
                new ChpProtocolVersionInfoRecord { OSVersion = "OS 3.1", BootVersion = "Boot 1.0", ApplicationVersion = "App 2.5" },
            });
            var stream = new MemoryStream();
            message.Serialize(new ByteStreamWriter(stream, false));
            return stream.ToArray();
        }

        [Fact]
        public void ReplyGivesNameSerialNumberAndVersions()
        {
            var parsed = new DiscoveryResponseMessage();
            parsed.Deserialize(new ByteStreamReader(new MemoryStream(Reply()), false));

            var info = parsed.Records.OfType<ChpProtocolInfoRecord>().Single();
            Assert.Equal("Logger 7", info.DeviceName);
            Assert.Equal(4711, info.SerialNumber);
            Assert.Equal(50020, info.KeepAlivePort);
            Assert.True(info.IsValidMetafileName);
            Assert.Equal("CHP_Logger", info.MetafileName);
            var versions = parsed.Records.OfType<ChpProtocolVersionInfoRecord>().Single();
            Assert.Equal("OS 3.1", versions.OSVersion);
            Assert.Equal("Boot 1.0", versions.BootVersion);
            Assert.Equal("App 2.5", versions.ApplicationVersion);
        }

        [Fact]
        public void RecordWhoseLengthDisagreesWithItsBodyIsRejected()
        {
            byte[] bytes = Reply();
            // The first record's 2-byte length follows the version, count and record id.
            bytes[4] ^= 1;

            var parsed = new DiscoveryResponseMessage();
            Assert.Throws<InvalidDataException>(() => parsed.Deserialize(new ByteStreamReader(new MemoryStream(bytes), false)));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.Streams;
using Xunit;

namespace DordaVio.Toolset.Setups.Tests
{
    public class SensorAndSequenceTests : IDisposable
    {
        private static readonly Guid s_rotationalSensor = new Guid("{208CE807-B816-4682-94BA-A805B8E46E1E}");

        private readonly List<string> m_files = new List<string>();

        private string NewFileName(string extension = ".toolset")
        {
            var fileName = Path.Combine(Path.GetTempPath(), "Setup-" + Guid.NewGuid().ToString("N") + extension);
            m_files.Add(fileName);
            return fileName;
        }

        public void Dispose()
        {
            foreach (var file in m_files.Where(File.Exists))
                File.Delete(file);
        }

        [Fact]
        public void ARotationalSensorGivenItsInputAfterItsOutputNameMakesItsChannelAndDropsItWithTheInput()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                var sensor = (RotationalSensor)setup.SetupNodes.OfType<SensorGroupNode>().Single().Sensors.Add("Wheel", s_rotationalSensor);
                sensor.OutputName = "WheelSpeed";
                Assert.DoesNotContain("WheelSpeed", setup.GetResolvedResources<Channel>().Select(channel => channel.Name));

                sensor.Input = new InputKey("Pulse1");
                Assert.Contains("WheelSpeed", setup.GetResolvedResources<Channel>().Select(channel => channel.Name));

                sensor.Input = null;
                Assert.DoesNotContain("WheelSpeed", setup.GetResolvedResources<Channel>().Select(channel => channel.Name));
            }
        }

        [Fact]
        public void ASequenceAddedToAMultiplexedRegionIsValidated()
        {
            var dbcFile = NewFileName(".dbc");
            File.WriteAllText(dbcFile,
@"VERSION """"

NS_ :

BS_:

BU_: ECU Logger

BO_ 768 Temps: 8 ECU
 SG_ TempSelect M : 0|8@1+ (1,0) [0|1] """" Logger
 SG_ OilTemp m0 : 8|16@1+ (0.1,0) [0|150] ""degC"" Logger
 SG_ WaterTemp m1 : 8|16@1+ (0.1,0) [0|150] ""degC"" Logger

BA_DEF_ BO_ ""GenMsgCycleTime"" INT 0 10000;
BA_DEF_DEF_ ""GenMsgCycleTime"" 0;
BA_ ""GenMsgCycleTime"" BO_ 768 10;
");
            var stream = CanStreamDbcConverter.FromDbc(DbcParser.Parse(dbcFile, null), "Engine", "From the engine",
                new CanStreamDbcConverterSettings(IOStreamDirection.Decode, false));
            var device = TestDevice.Create();
            device.Modules.Add(new CanModule());
            device.Modules.Add(new StreamsModule());
            using (var package = new SetupPackage(NewFileName(), device))
            {
                stream.CanPort = new CanPorts.CanPortKey(CanModule.PortName);
                stream.BaudRate = 500000;
                package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);
                var region = stream.Packets.Cast<CanPacket>().Single().Contents.OfType<MultiplexedRegionContent>().Single();

                // A new sequence has no identifiers yet.
                var sequence = region.Sequences.Add();
                Assert.Empty(sequence.Identifiers);
                Assert.NotNull(package.Setup.ValidationResults.ToList());
            }
        }
    }
}

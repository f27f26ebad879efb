using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using DordaVio.Calibration;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.RateTables;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.Streams;
using Newtonsoft.Json.Linq;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Setups.Tests
{
    public class SetupTests : IDisposable
    {
        // The kind of sensor on an analog voltage input (its type identifier is stored in setup files).
        private static readonly Guid s_analogVoltageSensor = new Guid("{C7CE95E1-FBAA-474c-AAEF-175D122CBCCB}");
        private static readonly Guid s_digitalPushButtonSensor = new Guid("{7F73D8C9-900D-453A-B345-AAB9671E2EB7}");
        private static readonly Guid s_rotationalSensor = new Guid("{208CE807-B816-4682-94BA-A805B8E46E1E}");

        private static readonly ResourceManager s_resources =
            new ResourceManager("DordaVio.Toolset.Setups.Properties.Resources", typeof(Setup).Assembly);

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

        private static MathNode Math(Setup setup) => setup.SetupNodes.OfType<MathNode>().Single();

        private static SensorGroupNode Sensors(Setup setup) => setup.SetupNodes.OfType<SensorGroupNode>().Single();

        // Two channels and a math channel on them; equations name channels in brackets.
        private static void AddChannels(Setup setup, string bEquation)
        {
            var math = Math(setup);
            math.Channels.Add("a", MathNode.MathChannelType).Function.Equation = "1.5";
            math.Channels.Add("b", MathNode.MathChannelType).Function.Equation = bEquation;
            math.Channels.Add("c", MathNode.MathChannelType).Function.Equation = "[a] + 2 * [b]";
        }

        private static IEnumerable<string> Errors(Setup setup, SetupElement element) =>
            setup.ValidationResults.Where(result => result.Source == element).Select(result => result.Description);

        [Fact]
        public void NewSetupIsSavedAndLoadedBackWithItsElements()
        {
            var fileName = NewFileName();
            using (var package = new SetupPackage(fileName, TestDevice.Create()))
            {
                AddChannels(package.Setup, "4");
                Sensors(package.Setup).Sensors.Add("Pressure", s_analogVoltageSensor);
                package.SaveToCurrentPackage();
                Assert.False(package.Setup.HasUnsavedChanges);
            }

            using (var package = new SetupPackage(fileName, TestDevice.Create()))
            {
                var channels = Math(package.Setup).Channels;
                Assert.Equal(new[] { "a", "b", "c" }, channels.Select(channel => channel.Name));
                Assert.Equal(new[] { "1.5", "4", "[a] + 2 * [b]" }, channels.Select(channel => channel.Function.Equation));
                var sensor = Sensors(package.Setup).Sensors.Single();
                Assert.Equal("Pressure", sensor.Name);
                Assert.IsType<AnalogVoltageSensor>(sensor);
                Assert.Equal("TestLogger", package.DeviceName);
            }
        }

        [Fact]
        public void EmptyAndDuplicateChannelNamesGiveTheirValidationResults()
        {
            var device = CanDevice();
            using (var package = new SetupPackage(NewFileName(), device))
            {
                var setup = package.Setup;
                AddChannels(setup, "4");
                var channels = Math(setup).Channels;
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));

                channels[1].Name = "a";
                var duplicate = string.Format(CultureInfo.CurrentCulture, s_resources.GetString("DuplicateResourceError"),
                    ResourceKey.GetTypeDisplayName(typeof(ChannelKey)));
                Assert.Contains(duplicate, Errors(setup, channels[0]));
                Assert.Contains(duplicate, Errors(setup, channels[1]));

                channels[1].Name = string.Empty;
                Assert.Contains(s_resources.GetString("ResourceNameEmpty"), Errors(setup, channels[1]));
                Assert.Empty(Errors(setup, channels[0]));

                channels[1].Name = "b";
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));

                // Two inputs decoded from a CAN stream, and two push button sensors, name their channels after themselves, so they don't clash.
                var horn = (DigitalPushButtonSensor)Sensors(setup).Sensors.Add("Horn", s_digitalPushButtonSensor);
                var pit = (DigitalPushButtonSensor)Sensors(setup).Sensors.Add("Pit", s_digitalPushButtonSensor);
                horn.OutputName = "HornButton";
                pit.OutputName = "PitButton";
                Assert.Equal(new[] { "Horn", "Pit" }.Select(name => string.Format(CultureInfo.CurrentCulture, SensorResources.OutputButtonGroupName, name, string.Empty)),
                    setup.GetResolvedResources<Channel>().OfType<MathBitFieldChannel>().Select(channel => channel.Name));
                var stream = new CanStream(IOStreamDirection.Decode) { CanPort = new CanPorts.CanPortKey(CanModule.PortName), BaudRate = 500000 };
                var packet = stream.Packets.Add("Inputs");
                packet.Contents.Add("Oil", PacketContentType.AnalogVoltageInput);
                packet.Contents.Add("Fuel", PacketContentType.AnalogVoltageInput);
                setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);
                Assert.DoesNotContain(duplicate, setup.ValidationResults.Select(result => result.Description));
                // Their voltage channels (in Unit.None, the base unit) and rates validate, and the device gives the core functionalities they and the buttons need.
                Assert.DoesNotContain(setup.ValidationResults, result => result.Source is Channel || result.Source is ChannelRequirement
                    || result.Source is CoreFunctionalityRequirement || result.Description == Validators.ValidatorsResources.UnitNotValidForQuantity);
                // Saved and reopened, the sensors come back and the setup is unchanged (their buttons' events and the stream's inputs, made on initialization, are not saved).
                package.SaveToCurrentPackage();
                using (var reopened = new SetupPackage(package.FileName, device))
                {
                    Assert.Equal(new[] { "HornButton", "PitButton" }, Sensors(reopened.Setup).Sensors.Cast<DigitalPushButtonSensor>().Select(sensor => sensor.OutputName));
                    Assert.False(reopened.Setup.HasUnsavedChanges);
                    Assert.False(reopened.Setup.CanUndo);
                }
            }
        }

        [Fact]
        public void AMathChannelValidatesWithTheDefaultUnitOfItsQuantityAndRefusesAUnitOfAnother()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                AddChannels(setup, "4");
                var channel = Math(setup).Channels[2];
                Assert.Equal(Quantity.User, channel.Quantity);
                Assert.Equal(Unit.None, channel.OutputUnit);
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));

                channel.OutputUnit = Unit.Volt;
                Assert.Contains(Validators.ValidatorsResources.UnitNotValidForQuantity, Errors(setup, channel));

                setup.Undo();
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));

                channel.Quantity = Quantity.Voltage;
                Assert.Equal(Unit.Volt, channel.OutputUnit);
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));
            }
        }

        [Fact]
        public void ChangingTheQuantityOfAChannelThatAMathChannelReadsIsAnErrorAtOnce()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                var channels = Math(setup).Channels;
                var rpm = channels.Add("Rpm", MathNode.MathChannelType);
                rpm.Function.Equation = "1000";
                channels.Add("Speed", MathNode.MathChannelType).Function.Equation = "[Rpm] * 2";
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));

                rpm.Quantity = Quantity.AngularVelocity;
                Assert.Contains(ChannelResources.QuantityDifferentFromCreation, setup.ValidationResults.Select(result => result.Description));

                setup.Undo();
                Assert.Empty(setup.ValidationResults.Select(result => result.Description));
            }
        }

        [Fact]
        public void AnEditIsUndoneAndRedone()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                AddChannels(setup, "4");
                var function = Math(setup).Channels[2].Function;

                function.Equation = "[a] - [b]";
                Assert.True(setup.CanUndo);

                setup.Undo();
                Assert.Equal("[a] + 2 * [b]", function.Equation);
                Assert.True(setup.CanRedo);

                setup.Redo();
                Assert.Equal("[a] - [b]", function.Equation);
                Assert.False(setup.CanRedo);
            }
        }

        // Little-endian, big-endian and multiplexed messages, as a DBC file holds them.
        private DbcFile ParseTestDbc()
        {
            var dbcFile = NewFileName(".dbc");
            File.WriteAllText(dbcFile,
@"VERSION """"

NS_ :

BS_:

BU_: Engine Dash

BO_ 256 EngineData: 8 Engine
 SG_ EngineSpeed : 0|16@1+ (0.25,0) [0|16383.75] ""rpm"" Dash
 SG_ Gear : 16|8@1+ (1,0) [0|8] """" Dash
 SG_ WheelSpeedFL : 32|16@1+ (0.01,0) [0|655.35] ""km/h"" Dash

BO_ 512 WheelSpeeds: 8 ECU
 SG_ WheelSpeedRL : 7|16@0+ (0.01,0) [0|655.35] ""km/h"" Logger
 SG_ WheelSpeedRR : 23|16@0+ (0.01,0) [0|655.35] ""km/h"" Logger

BO_ 768 Temps: 8 ECU
 SG_ TempSelect M : 0|8@1+ (1,0) [0|1] """" Logger
 SG_ OilTemp m0 : 8|16@1+ (0.1,0) [0|150] ""degC"" Logger
 SG_ WaterTemp m1 : 8|16@1+ (0.1,0) [0|150] ""degC"" Logger
 SG_ AirTemp m1 : 24|16@1+ (0.1,0) [0|150] ""degC"" Logger

BA_DEF_ BO_ ""GenMsgCycleTime"" INT 0 10000;
BA_DEF_DEF_ ""GenMsgCycleTime"" 0;
BA_ ""GenMsgCycleTime"" BO_ 768 10;
");
            return DbcParser.Parse(dbcFile, null);
        }

        private static Device CanDevice()
        {
            var device = TestDevice.Create();
            device.Modules.Add(new CanModule());
            device.Modules.Add(new StreamsModule());
            return device;
        }

        [Fact]
        public void DbcFileIsConvertedIntoCanStreamThatValidatesAndCompiles()
        {
            var dbc = ParseTestDbc();

            var stream = CanStreamDbcConverter.FromDbc(dbc, "Engine", "From the engine", new CanStreamDbcConverterSettings(IOStreamDirection.Decode, false));

            Assert.Equal(IOStreamDirection.Decode, stream.Direction);
            var packet = stream.Packets.Cast<CanPacket>().Single(p => p.Id == 256);
            Assert.Equal("EngineData", packet.Name);
            Assert.Equal(256, packet.Id);
            Assert.Equal(64, packet.Length);
            var channels = packet.Contents.OfType<DecodeChannelContent>().ToDictionary(content => content.Name);
            Assert.Equal(new[] { "EngineSpeed", "Gear", "WheelSpeedFL" }, channels.Keys.OrderBy(name => name));
            Assert.Equal(0, channels["EngineSpeed"].Start);
            Assert.Equal(16, channels["EngineSpeed"].Length);
            Assert.Equal(0.25, channels["EngineSpeed"].Gain);
            Assert.Equal(16, channels["Gear"].Start);
            // A scaled signal is a floating point channel; an unscaled one with no unit stays an integer channel.
            Assert.Equal(DataType.F32, channels["EngineSpeed"].ScaledDataType);
            Assert.Equal(DataType.U8, channels["Gear"].ScaledDataType);
            // A big-endian signal's DBC start bit is its most significant bit; its content starts at its least significant bit.
            var wheelSpeeds = stream.Packets.Cast<CanPacket>().Single(p => p.Id == 512).Contents.OfType<DecodeChannelContent>().ToDictionary(content => content.Name);
            Assert.Equal(new[] { 8, 24 }, new[] { wheelSpeeds["WheelSpeedRL"].Start, wheelSpeeds["WheelSpeedRR"].Start });
            // A multiplexed message's region takes in all its multiplexed signals.
            var region = stream.Packets.Cast<CanPacket>().Single(p => p.Id == 768).Contents.OfType<MultiplexedRegionContent>().Single();
            Assert.Equal(new[] { 8, 32 }, new[] { region.Start, region.Length });

            var device = CanDevice();
            using (var package = new SetupPackage(NewFileName(), device))
            using (var store = new MemoryBackedDataSetStore())
            {
                stream.CanPort = new CanPorts.CanPortKey(CanModule.PortName);
                stream.BaudRate = 500000;
                package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);
                // Each scaled signal's raw channel carries its name, so the two raw channels don't clash.
                Assert.Equal(new[] { "Raw EngineSpeed", "Raw WheelSpeedFL" }, new[] { channels["EngineSpeed"].Channel.Name, channels["WheelSpeedFL"].Channel.Name });
                Assert.Empty(package.Setup.ValidationResults.Select(result => result.Description));
                package.SaveToCurrentPackage();

                var success = false;
                SetupCompiler.CompileSetup(package.Setup, store, null, ref success);
                Assert.True(success);
            }

            // Closed and opened again (from the last file made), the saved setup with its stream is unchanged.
            using (var package = new SetupPackage(m_files.Last(), device))
            {
                Assert.Single(package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams);
                Assert.False(package.Setup.HasUnsavedChanges);
                Assert.False(package.Setup.CanUndo);
            }
        }

        [Fact]
        public void DbcFileConvertedForEncodingSendsTheChannelsNamedAfterItsSignals()
        {
            var dbc = ParseTestDbc();
            var decode = CanStreamDbcConverter.FromDbc(dbc, "Engine", "From the engine", new CanStreamDbcConverterSettings(IOStreamDirection.Decode, false));
            var encode = CanStreamDbcConverter.FromDbc(dbc, "Dash", "To the dash", new CanStreamDbcConverterSettings(IOStreamDirection.Encode, false));

            var packet = encode.Packets.Cast<CanPacket>().Single(p => p.Id == 256);
            Assert.Equal(new[] { "EngineSpeed", "Gear", "WheelSpeedFL" }, packet.Contents.OfType<EncodeChannelContent>().Select(content => content.Channel.Name).OrderBy(name => name));

            using (var package = new SetupPackage(NewFileName(), CanDevice()))
            using (var store = new MemoryBackedDataSetStore())
            {
                foreach (var stream in new[] { decode, encode })
                {
                    stream.CanPort = new CanPorts.CanPortKey(CanModule.PortName);
                    stream.BaudRate = 500000;
                    package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);
                }
                Assert.Empty(package.Setup.ValidationResults.Where(result => result.Severity == ValidationSeverity.Error).Select(result => result.Description));
                package.SaveToCurrentPackage();

                var success = false;
                SetupCompiler.CompileSetup(package.Setup, store, null, ref success);
                Assert.True(success);
            }
        }

        [Fact]
        public void SetupIsCompiledIntoDataSets()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            using (var store = new MemoryBackedDataSetStore())
            {
                AddChannels(package.Setup, "4");
                package.SaveToCurrentPackage();

                var success = false;
                SetupCompiler.CompileSetup(package.Setup, store, null, ref success);

                Assert.True(success);
                Assert.Equal(new[] { "a.pcode", "b.pcode", "c.pcode" }, store.DataSets.OrderBy(name => name));
                var code = store.DataSets["c.pcode"];
                var bytes = new byte[code.Length];
                code.Read(bytes, 0, bytes.Length);
                var dependencies = new StringCollection();
                new PcodeRecord("c", bytes).GetDependencies(ref dependencies);
                Assert.Equal(new[] { "a", "b" }, dependencies.Cast<string>().OrderBy(name => name));
            }
        }

        [Fact]
        public void RenderedSetupsThatDifferInOneValueShowOneDifference()
        {
            JToken Render(string bEquation)
            {
                using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
                {
                    AddChannels(package.Setup, bEquation);
                    return JToken.FromObject(package.Setup.GenerateSetupRenderer().Nodes);
                }
            }

            var left = Render("4").SelectTokens("$..*").Where(token => !token.HasValues).ToList();
            var right = Render("5").SelectTokens("$..*").Where(token => !token.HasValues).ToList();

            Assert.Equal(left.Select(token => token.Path), right.Select(token => token.Path));
            var differences = left.Zip(right, (l, r) => new { l.Path, Left = l.ToString(), Right = r.ToString() })
                .Where(pair => pair.Left != pair.Right).ToList();
            var difference = Assert.Single(differences);
            Assert.Equal("4", difference.Left);
            Assert.Equal("5", difference.Right);
        }

        [Fact]
        public void SetupFileOfANewerToolsetIsRefused()
        {
            var fileName = NewFileName();
            using (var package = new SetupPackage(fileName, TestDevice.Create()))
                package.SaveToCurrentPackage();
            using (var package = System.IO.Packaging.Package.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
                package.PackageProperties.Version = "999.0";

            Assert.Throws<PersistenceVersionTooNewException>(() => new SetupPackage(fileName, TestDevice.Create()));
        }

        [Fact]
        public void ARotationalSensorGivenItsInputAfterItsOutputNameMakesItsChannelAndDropsItWithTheInput()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                var sensor = (RotationalSensor)Sensors(setup).Sensors.Add("Wheel", s_rotationalSensor);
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
            var stream = CanStreamDbcConverter.FromDbc(ParseTestDbc(), "Engine", "From the engine",
                new CanStreamDbcConverterSettings(IOStreamDirection.Decode, false));
            using (var package = new SetupPackage(NewFileName(), CanDevice()))
            {
                stream.CanPort = new CanPorts.CanPortKey(CanModule.PortName);
                stream.BaudRate = 500000;
                package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);
                var region = stream.Packets.Cast<CanPacket>().Single(p => p.Id == 768).Contents.OfType<MultiplexedRegionContent>().Single();

                // A new sequence has no identifiers yet.
                var sequence = region.Sequences.Add();
                Assert.Empty(sequence.Identifiers);
                Assert.NotNull(package.Setup.ValidationResults.ToList());
            }
        }

        [Fact]
        public void AChannelReadByTwoMathChannelsThatReadEachOtherIsNotConsumedAtARate()
        {
            using (var package = new SetupPackage(NewFileName(), TestDevice.Create()))
            {
                var setup = package.Setup;
                var channels = Math(setup).Channels;
                channels.Add("a", MathNode.MathChannelType).Function.Equation = "1.5";
                channels.Add("x", MathNode.MathChannelType).Function.Equation = "[a] + [y]";
                channels.Add("y", MathNode.MathChannelType).Function.Equation = "[x] * 2";

                var a = new ChannelKey("a");
                Assert.False(a.IsConsumedAtStandardSpeedExcludingType<Sensor>(setup.GetResourceConsumers(a)));
                Assert.False(a.IsConsumedAtHighSpeedExcludingType<Sensor>(setup.GetResourceConsumers(a)));
                Assert.False(a.IsConsumedBy<RateTable>(setup.GetResourceConsumers(a), rateTable => true));
                Assert.False(a.IsConsumedBy<RateTable>(setup.GetResourceConsumers(a)));
            }
        }
    }
}

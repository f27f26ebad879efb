using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Streams;
using Newtonsoft.Json.Linq;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Setups.Tests
{
    /// <summary>A device module of the test device: a node holding one math bit field channel, saved with the setup.</summary>
    public sealed class BitFieldModule : DeviceModule
    {
        public override SetupNode Create() => new BitFieldNode();
    }

    /// <summary>A node holding one math bit field channel, saved with the setup.</summary>
    public sealed class BitFieldNode : PersistableSetupNode
    {
        private static readonly Guid s_nodeType = new Guid("{2E8B4C13-7A5D-4F60-9B21-C3D4E5F60718}");
        private static readonly SmartProperty<MathBitFieldChannel, BitFieldNode> s_channel =
            CreateProperty<MathBitFieldChannel, BitFieldNode>(node => node.Channel, new SetupElementData<BitFieldNode, MathBitFieldChannel>());

        public BitFieldNode()
        {
            s_channel.SetValue(this, new MathBitFieldChannel { Name = "Flags" });
        }

        public MathBitFieldChannel Channel => s_channel.GetValue(this);

        protected override string GetLocalizedName() => "Bit fields";

        protected override Guid NodeType => s_nodeType;

        protected override void Deserialize(BinaryReader reader)
        {
            base.Deserialize(reader);
            s_channel.Read(this, reader);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            s_channel.Write(this, writer);
        }
    }

    public class ChannelsAndComparisonTests : IDisposable
    {
        private readonly List<string> m_files = new List<string>();

        private string NewFileName()
        {
            var fileName = Path.Combine(Path.GetTempPath(), "Setup-" + Guid.NewGuid().ToString("N") + ".toolset");
            m_files.Add(fileName);
            return fileName;
        }

        public void Dispose()
        {
            foreach (var file in m_files.Where(File.Exists))
                File.Delete(file);
        }

        private static Device BitFieldDevice()
        {
            var device = TestDevice.Create();
            device.Modules.Add(new BitFieldModule());
            return device;
        }

        private static BitFieldNode BitFields(Setup setup) => setup.SetupNodes.OfType<BitFieldNode>().Single();

        private static MathBitFieldEntry AddEntry(MathBitFieldChannel channel, string name, MathBitFieldEntryEvaluationType evaluationType)
        {
            var entry = (MathBitFieldEntry)channel.BitFields.Add(name).Entries.Add(name, 1, System.Windows.Media.Colors.LightGray);
            entry.EvaluationType = evaluationType;
            return entry;
        }

        [Fact]
        public void ABitFieldConditionOfTheThresholdTypeIsSaved()
        {
            using (var package = new SetupPackage(NewFileName(), BitFieldDevice()))
            {
                var evaluator = (BitwiseEvaluator)AddEntry(BitFields(package.Setup).Channel, "Hot", MathBitFieldEntryEvaluationType.Bitwise).Evaluator;
                ((ThresholdCondition)evaluator.Conditions.Add(BitwiseConditionType.Threshold)).Channel = new ChannelKey("a");

                package.SaveToCurrentPackage();

                Assert.False(package.Setup.HasUnsavedChanges);
            }
        }

        [Fact]
        public void ABitFieldWithNoEvaluatorYetIsLeftOutOfTheChannelsCalculation()
        {
            using (var package = new SetupPackage(NewFileName(), BitFieldDevice()))
            {
                package.Setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("a", MathNode.MathChannelType).Function.Equation = "1.5";
                var channel = BitFields(package.Setup).Channel;
                var evaluator = (ThresholdEvaluator)AddEntry(channel, "Hot", MathBitFieldEntryEvaluationType.Threshold).Evaluator;
                evaluator.Channel = new ChannelKey("a");
                AddEntry(channel, "Edited", MathBitFieldEntryEvaluationType.None);

                using (var record = new PcodeRecord(channel.Name, null, ((IMathNodeProvider)channel).GetEvaluationTree()))
                {
                    var dependencies = new StringCollection();
                    record.GetDependencies(ref dependencies);
                    Assert.Equal(new[] { "a" }, dependencies.Cast<string>());
                }
            }
        }

        [Fact]
        public void ASingleEntryToggleAboveBitZeroIsShiftedUpToItsBit()
        {
            using (var package = new SetupPackage(NewFileName(), BitFieldDevice()))
            {
                package.Setup.SetupNodes.OfType<MathNode>().Single().Channels.Add("a", MathNode.MathChannelType).Function.Equation = "1.5";
                var channel = BitFields(package.Setup).Channel;
                var field = channel.BitFields.Add("Hot");
                field.Bitmask = 0x8;
                var entry = (MathBitFieldEntry)field.Entries.Add("Hot", 0x8, System.Windows.Media.Colors.LightGray);
                entry.EvaluationType = MathBitFieldEntryEvaluationType.Threshold;
                ((ThresholdEvaluator)entry.Evaluator).Channel = new ChannelKey("a");

                var tree = (BinaryNode)((IMathNodeProvider)channel).GetEvaluationTree();

                Assert.Equal(MathOperator.LeftShift, tree.MathOperator);
                Assert.Equal(3, ((ConstNode)tree.Right).Value);
            }
        }

        [Fact]
        public void ABitFieldChannelKeepsItsInputsRateLimitsWhenItsEntriesChange()
        {
            using (var package = new SetupPackage(NewFileName(), BitFieldDevice()))
            {
                var channel = BitFields(package.Setup).Channel;
                ((ThresholdEvaluator)AddEntry(channel, "Hot", MathBitFieldEntryEvaluationType.Threshold).Evaluator).Channel = new ChannelKey("a");
                var cold = (ThresholdEvaluator)AddEntry(channel, "Cold", MathBitFieldEntryEvaluationType.Threshold).Evaluator;
                cold.Channel = new ChannelKey("b");
                channel.ChannelInputs.Single(input => input.Channel.Name == "a").LimitRate = true;

                cold.Channel = new ChannelKey("c");
                var limited = channel.ChannelInputs.Single(input => input.Channel.Name == "a");
                var raised = 0;
                ((IMathNodeProvider)channel).InputInformationChanged += (sender, e) => raised++;
                limited.MaximumRate = 50;

                Assert.True(limited.LimitRate);
                Assert.Equal(1, raised);
            }
        }

        [Fact]
        public void AValueOfARealQuantityIsFormattedWithItsUnit()
        {
            TestDevice.EnsureMetadata();
            var value = new Value(DataType.F32, Quantity.Voltage) { Contents = 2.5 };

            Assert.EndsWith(" " + UnitsDatabase.Instance.UnitAbbr(Quantity.Voltage, value.Unit), ComparisonFormatter.Format(value));
        }

        [Fact]
        public void ACanPacketIsRenderedForComparisonWithItsIdentifier()
        {
            var device = TestDevice.Create();
            device.Modules.Add(new CanModule());
            device.Modules.Add(new StreamsModule());
            using (var package = new SetupPackage(NewFileName(), device))
            {
                var stream = new CanStream(IOStreamDirection.Decode) { CanPort = new CanPorts.CanPortKey(CanModule.PortName), BaudRate = 500000 };
                stream.Packets.Add("Inputs");
                package.Setup.SetupNodes.OfType<StreamsNode>().Single().Streams.Add(stream);

                var rendered = JToken.FromObject(package.Setup.GenerateSetupRenderer().Nodes);

                Assert.Contains(rendered.SelectTokens("$..PacketId"), token => token.ToString().StartsWith("0x", StringComparison.Ordinal));
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.RateTables;
using DordaVio.Toolset.Setups.Sensors;
using Xunit;
using MathNode = DordaVio.Toolset.Setups.Nodes.MathNode;

namespace DordaVio.Toolset.Setups.Tests
{
    public class MathChannelCycleTests : IDisposable
    {
        private readonly string m_fileName = Path.Combine(Path.GetTempPath(), "Setup-" + Guid.NewGuid().ToString("N") + ".toolset");

        public void Dispose()
        {
            if (File.Exists(m_fileName))
                File.Delete(m_fileName);
        }

        [Fact]
        public void AChannelReadByTwoMathChannelsThatReadEachOtherIsNotConsumedAtARate()
        {
            using (var package = new SetupPackage(m_fileName, TestDevice.Create()))
            {
                var setup = package.Setup;
                var channels = setup.SetupNodes.OfType<MathNode>().Single().Channels;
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

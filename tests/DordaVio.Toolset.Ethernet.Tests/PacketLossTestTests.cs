using System;
using System.Collections.Generic;
using System.Net;
using DordaVio.Toolset.Ethernet.Diagnostics;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    public class PacketLossTestTests
    {
        [Fact]
        public void PingsToTheLoopbackAddressAreAllAnswered()
        {
            var proportions = new Reports<double>();
            var texts = new Reports<string>();
            var test = new PacketLossTest(IPAddress.Parse("127.0.0.1"), proportions, texts);

            test.Run();

            Assert.Equal(1.0, proportions[proportions.Count - 1]);
            // One text a reply: every reply counted is received.
            Assert.Equal(texts.Count + " of " + texts.Count + " received (0% lost)", texts[texts.Count - 1]);
        }

        /// <summary>
        /// Keeps what is reported, on the reporting thread.
        /// </summary>
        private sealed class Reports<T> : List<T>, IProgress<T>
        {
            public void Report(T value) => Add(value);
        }
    }
}

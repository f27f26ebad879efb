using System;
using System.Linq;
using System.Net;
using System.Threading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;
using Xunit;

namespace DordaVio.Toolset.Tests
{
    public class SendTaskTests
    {
        [Fact]
        public void ADelegateTaskRunsItsCallbackInASendThatRequestedNoDeviceConnection()
        {
            var parameters = new MetadataDeviceContextParameters(new IPEndPoint(IPAddress.Loopback, 0), true, Guid.NewGuid(), Enumerable.Empty<MetadataDeviceContextDeviceInfo>());
            int runs = 0;
            ISendTask[] tasks =
            {
                new SendTask((token, status, context) => runs++, SendPhase.PreSend, "Plain"),
                new SendTaskWithProgress((token, status, context, proportion, details) => runs++, SendPhase.PreSend, "With progress"),
            };

            // The status is null where the send requested no device connection.
            foreach (ISendTask task in tasks)
                task.Execute(CancellationToken.None, null, parameters);

            Assert.Equal(2, runs);
        }
    }
}

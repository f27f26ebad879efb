using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DordaVio.CodeLoading.Tests
{
	public class CodeLoaderTests
	{
		[Fact]
		public void DeviceErrorReplyIsReportedAndEndsTheWait()
		{
			using (var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			using (var loader = new CodeLoader(false))
			{
				device.Client.ReceiveTimeout = 5000;
				var errors = new List<string>();
				loader.Error += (s, e) => errors.Add(e.Value);
				loader.Start(IPAddress.Loopback, 0);

				var reply = Task.Run(() =>
				{
					IPEndPoint from = null;
					var request = device.Receive(ref from);
					// Ack (5) to InitiateCodeLoad (50) with error Busy (16), big-endian.
					var response = new byte[] { 0, 0, 0, 5, 0, 0, 0, 50, 0, 0, 0, 16 };
					device.Send(response, response.Length, from);
					return request;
				});
				loader.SendStream((IPEndPoint)device.Client.LocalEndPoint, new MemoryStream(new byte[] { 1, 2, 3 }), "fw.elf", "code");

				Assert.Equal(new byte[] { 0, 0, 0, 50 }, reply.Result.Take(4));
				Assert.Equal(new[] { "Device Error: A programming operation is already in progress." }, errors);
			}
		}
	}
}

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Stubs.Device;
using Xunit;

namespace DordaVio.CodeLoading.Tests
{
	public class DeviceCodeLoadTests
	{
		// Ports are fixed per address: this project's device stand-in stands alone on 127.0.0.11.
		private static readonly IPAddress s_deviceAddress = IPAddress.Parse("127.0.0.11");

		[Fact]
		public void CodeLoadEndsWithTheDeviceHoldingTheFile()
		{
			var file = Enumerable.Range(0, 3000).Select(i => (byte)(i * 13 % 251)).ToArray();
			using (var device = DeviceStandIn.Start(s_deviceAddress))
			using (var loader = new CodeLoader(false))
			{
				var errors = 0;
				loader.Error += (s, e) => errors++;
				// As FirmwareUpdater: the TFTP server on the local address that reaches the device,
				// the file sent to the device's OS port.
				loader.Start(IPAddress.Loopback, 0);
				loader.SendStream(new IPEndPoint(s_deviceAddress, new DeviceSettings().OSPort), new MemoryStream(file), "app.bin", "application");

				byte[] received = null;
				var clock = Stopwatch.StartNew();
				while (!device.ReceivedCodeFiles.TryGetValue("app.bin", out received) && clock.ElapsedMilliseconds < 10000)
				{
					Thread.Sleep(20);
				}

				Assert.Equal(0, errors);
				Assert.Equal(file, received);
			}
		}
	}
}

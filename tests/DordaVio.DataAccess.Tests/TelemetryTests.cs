using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DordaVio.Toolset;
using Xunit;

namespace DordaVio.DataAccess.Tests
{
	public sealed class TelemetryTests
	{
		[Fact]
		public void ServerPublishesProviderDataToALiveReader()
		{
			Sta.Run(() =>
			{
				int port = FreePort();
				using (TelemetryServer server = new TelemetryServer(port))
				using (TelemetrySetup setup = NewSetup())
				{
					List<TelemetryConnectionInformation> added = new List<TelemetryConnectionInformation>();
					server.ConnectionAdded += (sender, e) => added.Add(e.ConnectionInformation);
					TelemetryProvider provider = server.AddProvider("Car 1", null);
					provider.Configure(setup);

					using (RTReader reader = DirectConnectionRTReader.Connect(DirectConnectionRTReaderSettings.Default, "127.0.0.1", (ushort)port, "Car 1"))
					{
						WaitUntil(() => reader.Reader.GetAllChannelNames().Contains("Speed"));
						Assert.Single(added);
						Assert.Equal("Silverstone", reader.Reader.GetOutingInformation().Location);

						reader.RequestChannels(new[] { "Speed" });
						WaitUntil(() => provider.RequestedChannels.Contains((long)provider.ChannelIds["Speed"]));
						provider.AddChannelData(provider.ChannelIds["Speed"], 5000, 100, true, new double[] { 101, 102, 103 });

						long[] times = null;
						WaitUntil(() => reader.Reader.GetChannelData("Speed", out times).Length == 3);
						Assert.Equal(new long[] { 5000, 5100, 5200 }, times);
					}
				}
			});
		}

		[Fact]
		public void ForwarderServesWhatItsReaderReceives()
		{
			Sta.Run(() =>
			{
				int upstreamPort = FreePort();
				int downstreamPort = FreePort();
				using (TelemetryServer server = new TelemetryServer(upstreamPort))
				using (TelemetrySetup setup = NewSetup())
				using (TelemetryForwarder forwarder = new TelemetryForwarder(DirectConnectionRTReaderSettings.Default, "127.0.0.1", (ushort)upstreamPort, null))
				{
					TelemetryProvider provider = server.AddProvider("Car 1", null);
					provider.Configure(setup);
					// The requested channels change on the engine's thread: the test waits for its report.
					bool requested = false;
					provider.RequestedChannelsChanged += (sender, e) => requested = true;
					using (RTReader forwarded = forwarder.GetReader())
					{
						forwarder.StartServer(downstreamPort);
						// The forwarder asks for every channel it is told of.
						WaitUntil(() => requested);

						using (RTReader reader = DirectConnectionRTReader.Connect(DirectConnectionRTReaderSettings.Default, "127.0.0.1", (ushort)downstreamPort))
						{
							WaitUntil(() => reader.Reader.GetAllChannelNames().Contains("Speed"));
							reader.RequestChannels(new[] { "Speed" });

							// Samples sent before the request reaches the forwarder are not passed on.
							long time = 0;
							long[] times = null;
							WaitUntil(() =>
							{
								provider.AddChannelData(provider.ChannelIds["Speed"], time += 10, 10, true, new double[] { 7 });
								return reader.Reader.GetChannelData("Speed", out times).Length > 0;
							});
						}
					}
				}
			});
		}

		[Fact]
		public void DisposingAForwarderReleasesItsReader()
		{
			Sta.Run(() =>
			{
				int upstreamPort = FreePort();
				using (TelemetryServer server = new TelemetryServer(upstreamPort))
				{
					RTReader forwarded;
					using (TelemetryForwarder forwarder = new TelemetryForwarder(DirectConnectionRTReaderSettings.Default, "127.0.0.1", (ushort)upstreamPort, null))
					{
						forwarded = forwarder.GetReader();
					}

					Assert.Throws<ObjectDisposedException>(() => forwarded.RequestChannels(new[] { "Speed" }));
				}
			});
		}

		private static TelemetrySetup NewSetup()
		{
			TelemetrySetup setup = new TelemetrySetup(new PdsOutingInformation { Location = "Silverstone" }, true);
			setup.AddBasicChannel("Speed", DataType.F64, Quantity.None, new ChannelDisplayProperties(), false, null);
			return setup;
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static void WaitUntil(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for the live data.");
				Thread.Sleep(20);
			}
		}
	}
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DordaVio.Diagnostics;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.DataSets.Messages;
using Xunit;

namespace DordaVio.Toolset.Ethernet.Tests
{
    public class AuxiliaryEthernetDeviceTests
    {
        private const int s_timeoutSeconds = 20;

        [Fact]
        public void ImageDataSetThatIsNotXamlLeavesNoImageAndThrowsNothing()
        {
            // The device's alternate data set port, on a port of the system's choosing: it answers the image request
            // with a bitmap.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var reply = new RetrievedDataSetMessage { DataSetName = "DeviceImage.xaml", ErrorCode = OSError.None };
            reply.SetData(Encoding.ASCII.GetBytes("GIF89a"));
            TcpClient client = null;
            Task.Run(() =>
            {
                client = listener.AcceptTcpClient();
                client.GetStream().Read(new byte[256], 0, 256);
                using (var stream = new MemoryStream())
                {
                    reply.Serialize(new ByteStreamWriter(stream, false));
                    client.GetStream().Write(stream.ToArray(), 0, (int)stream.Length);
                }
            });
            // The retriever logs the reply as it hands it to the device.
            bool received = false;
            EventHandler<LogEventArgs> added = (sender, e) =>
            {
                if (e.Description == "Response received")
                {
                    received = true;
                }
            };
            Log.Added += added;
            try
            {
                using (var device = new AuxiliaryEthernetDevice(new AuxiliaryDeviceKey("Aux", false, null, null), null, null))
                {
                    var details = new ConnectedAuxiliaryDeviceDetails("Aux", null, 0, IPAddress.Loopback, 0, ((IPEndPoint)listener.LocalEndpoint).Port, false, false, false, false, false, 0, false, null);
                    ((IAuxiliaryConnectableDevice)device).Connect(IPAddress.Loopback, details, new DeviceComponent[0]);

                    Assert.True(Shell.PumpUntil(() => received, s_timeoutSeconds));
                    Assert.Null(device.Image);
                }
            }
            finally
            {
                Log.Added -= added;
                listener.Stop();
                client?.Close();
            }
        }
    }
}

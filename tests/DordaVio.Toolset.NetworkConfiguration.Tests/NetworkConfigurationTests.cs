using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace DordaVio.Toolset.NetworkConfiguration.Tests
{
    public class NetworkConfigurationTests
    {
        [Fact]
        public void Instance_ListsThisMachinesEthernetAdaptersWithTheirAddresses()
        {
            NetworkInterface[] ethernet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).ToArray();
            Assert.NotEmpty(ethernet);

            AdapterBindingCollection adapters = AdapterBindingCollection.Instance;

            foreach (NetworkInterface n in ethernet)
            {
                RealAdapter adapter = Assert.Single(adapters, a => a.ConnectionName == n.Name);
                Assert.Equal(
                    n.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => u.Address),
                    adapter.IPAddressPairs.Select(p => p.IPAddress));
            }
            // Loopback is not an adapter the devices can be reached on, so it is left out.
            NetworkInterface loopback = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            Assert.DoesNotContain(adapters, a => a.ConnectionName == loopback.Name);
        }

        /// <summary>Starts the helper program as the host does: this assembly, one argument.</summary>
        private static Process StartHelper(string arguments)
        {
            var helper = new Process();
            helper.StartInfo.FileName = typeof(NetworkConfigurationStatus).Assembly.Location;
            helper.StartInfo.Arguments = arguments;
            helper.StartInfo.UseShellExecute = false;
            helper.Start();
            return helper;
        }

        [Fact]
        public void Helper_ReadsAdapterSettingsFromThePipeAndReportsItsStatus()
        {
            string pipeName = Guid.NewGuid().ToString();
            using (Process helper = StartHelper(pipeName))
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 2048, 2048))
            {
                Assert.True(server.BeginWaitForConnection(null, null).AsyncWaitHandle.WaitOne(30000));
                var reader = new StreamReader(server);
                var writer = new StreamWriter(server) { AutoFlush = true };

                Assert.EndsWith("\"Pipe successfully opened with host application.\"", reader.ReadLine());
                writer.WriteLine("<Adapters><Adapter AdapterIdentifier=\"7\" DhcpEnabled=\"True\" ID=\"eth0\"></Adapter></Adapters>");
                string rest = reader.ReadToEnd();

                Assert.True(helper.WaitForExit(30000));
                // netsh.exe is Windows-only: here the helper cannot start it and says so by its exit code.
                Assert.Equal(NetworkConfigurationStatus.ErrorGeneral, (NetworkConfigurationStatus)helper.ExitCode);
                Assert.DoesNotContain("netsh.exe successfully started", rest);
            }
        }

        [Fact]
        public void Helper_WithoutAPipeNameReportsInvalidCommandLine()
        {
            using (Process helper = StartHelper(""))
            {
                Assert.True(helper.WaitForExit(30000));
                Assert.Equal(NetworkConfigurationStatus.InvalidCommandLine, (NetworkConfigurationStatus)helper.ExitCode);
            }
        }
    }
}

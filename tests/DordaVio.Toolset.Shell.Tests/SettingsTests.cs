using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DordaVio.Toolset.Shell.GlobalSettings.Network;
using Xunit;

namespace DordaVio.Toolset.Shell.Tests
{
    // The shell has an Assert class of its own.
    using Assert = Xunit.Assert;

    /// <summary>
    /// The settings section's pages, as GlobalSettingsSectionViewModel creates them over the shell's services.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void TheNetworkPageListsThisMachinesAdaptersWithTheirAddresses()
        {
            var ethernet = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).ToArray();
            Assert.NotEmpty(ethernet);

            using (var shell = new Shell())
            {
                var page = new NetworkSettingsViewModel(shell.EthernetService.Discovery);

                Assert.Equal("Network", page.Title);
                foreach (var adapter in ethernet)
                {
                    var listed = Assert.Single(page.AdapterList, a => a.ConnectionName == adapter.Name);
                    Assert.Equal(adapter.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => u.Address),
                        listed.IPAddressPairs.Select(p => p.IPAddress));
                }
                // Adapters were found and none is in conflict: the page shows no error.
                Assert.Equal(string.Empty, page.ErrorTitle);
            }
        }
    }
}

/*
 * Exposes the subnet-discovery flag, read from application settings on each access.
 */
using DordaVio.Toolset.Ethernet.Properties;

namespace DordaVio.Toolset.Ethernet
{
	public class DiscoveryOptions
	{
		public static bool UseSubnetDiscovery => Settings.Default.UseSubnetDiscovery;
	}
}

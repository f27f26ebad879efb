namespace DordaVio.Toolset.NetworkConfiguration
{
    using System.Net;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// This public class contains some useful network default IP address definitions
    /// </summary>
    public static class DefaultIPAddresses
    {
        public static readonly IPAddress PiSubnetMask = IPAddress.Parse("255.255.0.0");

        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "PCIP")]
        public static readonly IPAddress PiPCIPAddress = IPAddress.Parse("172.16.255.1");

        public static readonly IPAddress PiBroadcastAddress = IPAddress.Parse("172.16.255.255");
    }
}

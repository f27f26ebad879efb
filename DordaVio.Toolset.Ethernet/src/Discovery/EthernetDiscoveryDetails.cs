namespace DordaVio.Toolset.Ethernet.Discovery
{
    using System.Net;
    using Messages;

    /// <summary>
    /// Provides details of discovery implementation specific to the Ethernet component.
    /// </summary>
    internal sealed class EthernetDiscoveryDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EthernetDiscoveryDetails"/> class.
        /// </summary>
        /// <param name="local">The local network interface.</param>
        /// <param name="remote">The remote network interface.</param>
        /// <param name="message">The Ethernet discovery message.</param>
        public EthernetDiscoveryDetails(IPAddress local, IPAddress remote, DiscoveryResponseMessage message)
        {
            // The values are stored as given, with no null checks. The local address records which
            // interface reached the device, so replies can be sent back through that same
            // interface.
            LocalAddress = local;
            RemoteAddress = remote;
            Message = message;
        }

        /// <summary>
        /// Gets the local network address used to communicate with the device.
        /// </summary>
        public IPAddress LocalAddress { get; private set; }

        /// <summary>
        /// Gets the remote network address of the device.
        /// </summary>
        public IPAddress RemoteAddress { get; private set; }

        /// <summary>
        /// Gets the discovery message received from the device.
        /// </summary>
        public DiscoveryResponseMessage Message { get; private set; }
    }
}

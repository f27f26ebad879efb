namespace DordaVio.Toolset.NetworkConfiguration
{
    /// <summary>
    /// The type that describes the value of a networking adapter.
    /// </summary>
    public enum AdapterStatus
    {
        /// <summary>
        /// This adapter has no IP address assigned to it.
        /// </summary>
        NoAddress,

        /// <summary>
        /// This adapter has many IP addresses and/or subnets associated with it.
        /// </summary>
        ManyAddresses,

        /// <summary>
        /// This adapter has its default gateway set to the default network, but not all the IP addresses
        /// are set up correctly for it, for exmaple one could be the wrong subnet mask, or
        /// the wrong IP address.
        /// </summary>
        PiIncorrect,

        /// <summary>
        /// This adapter has DHCP enabled and the IP address correct, net discovery is enabled.
        /// </summary>
        DiscoveryEnabledPiCorrect,

        /// <summary>
        /// This adapter has DHCP enabled and the IP address correct, but net discovery is disabled.
        /// </summary>
        DiscoveryDisabledPiCorrect,

        /// <summary>
        /// This adapter has net discovery but does NOT have the correct default IP address,
        /// yet it may still be valid.
        /// </summary>
        DiscoveryEnabledNonPi,

        /// <summary>
        /// This adapter does not have net discovery enabled (ie it is a static network)
        /// but it may have a valid default address.
        /// </summary>
        DiscoveryDisabledNonPi,
    }
}

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Provides the means for configuring how Ethernet devices are discovered.
    /// </summary>
    public class EthernetDiscoveryDeserializationContext
    {
        public EthernetDiscoveryDeserializationContext(IFirmwareCompatibilityCache firmwareCompatibilityCache, bool useSubnetDiscovery)
        {
            // Stored as given with no null check, so a null cache reaches whoever reads
            // CompatibilityCache.
            CompatibilityCache = firmwareCompatibilityCache;
            UseSubnetDiscovery = useSubnetDiscovery;
        }

        public IFirmwareCompatibilityCache CompatibilityCache { get; }

        /// <summary>
        /// Read-only after construction, so one context fixes the discovery mode for all its uses.
        /// </summary>
        public bool UseSubnetDiscovery { get; }
    }
}

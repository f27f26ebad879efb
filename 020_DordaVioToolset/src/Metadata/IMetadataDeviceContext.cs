using System;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// What a device's metadata provides for one connected device, made in the metadata's domain.
    /// </summary>
    public interface IMetadataDeviceContext : IDisposable
    {
        /// <summary>
        /// Gets the parameters the context was made with.
        /// </summary>
        MetadataDeviceContextParameters Parameters { get; }
    }
}

using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// What a device's metadata provides for one connected device, made in the metadata's domain.
    /// </summary>
    public interface IMetadataDeviceContext : IDisposable, IMarshalByRefObject
    {
        /// <summary>
        /// Gets the parameters the context was made with.
        /// </summary>
        MetadataDeviceContextParameters Parameters { get; }

        /// <summary>
        /// Gets a value indicating whether the metadata is busy with the device.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Occurs when the <see cref="IsBusy"/> property changes.
        /// </summary>
        event EventHandler IsBusyChanged;

        /// <summary>
        /// Creates the blobs the metadata offloads with an outing, besides the logged data.
        /// </summary>
        IEnumerable<IOffloadBlob> CreateOffloadBlobs(int outingNumber, DateTime startTime, int duration, Guid setupIdentifier);
    }
}

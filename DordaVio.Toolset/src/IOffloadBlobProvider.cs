using System;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Allows offload blobs to be produced during data offload
    /// </summary>
    public interface IOffloadBlobProvider
    {
        /// <summary>
        /// Create the list of blobs to offload
        /// </summary>
        IEnumerable<IOffloadBlob> CreateOffloadBlobs(int outingNumber,
                                                     DateTime startTime,
                                                     int duration,
                                                     Guid setupIdentifier);
    }
}

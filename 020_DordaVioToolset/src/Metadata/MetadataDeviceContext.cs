using System;
using System.IO;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// The base of the device contexts a metadata registers with
    /// <see cref="MetadataDeviceContextFactory.Register"/>.
    /// </summary>
    public abstract class MetadataDeviceContext : MarshalByRefObject, IMetadataDeviceContext
    {
        public MetadataDeviceContextParameters Parameters { get; internal set; }

        /// <summary>
        /// Reads what the context needs from the device's PC private data set.
        /// </summary>
        /// <returns><c>false</c> if the data set does not suit this context.</returns>
        public abstract bool ConfigurePCPrivateStore(Stream pcPrivateStream);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

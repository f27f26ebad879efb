using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;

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

        private bool m_isBusy;

        /// <summary>
        /// Gets or sets a value indicating whether the metadata is busy with the device.
        /// </summary>
        public bool IsBusy
        {
            get { return m_isBusy; }
            protected set
            {
                if (m_isBusy != value)
                {
                    m_isBusy = value;
                    IsBusyChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsBusyChanged;

        /// <summary>
        /// Creates the blobs the metadata offloads with an outing; none unless the metadata adds some.
        /// </summary>
        public virtual IEnumerable<IOffloadBlob> CreateOffloadBlobs(int outingNumber, DateTime startTime, int duration, Guid setupIdentifier)
        {
            return Enumerable.Empty<IOffloadBlob>();
        }

        public ILease GetLifetimeServiceAsILease()
        {
            return GetLifetimeService() as ILease;
        }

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

using System;
using System.Net;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents an operation to give a device a new network address; the connection that
    /// carries it (e.g. Ethernet) derives from it and moves it through its <see cref="Step"/>s.
    /// </summary>
    public abstract class UpdateNetworkAddressOperation : IDisposable
    {
        private UpdateNetworkAddressStep m_step;

        /// <summary>
        /// Initialises a new instance of the <see cref="UpdateNetworkAddressOperation"/> class.
        /// </summary>
        /// <param name="networkAddress">The new network address of the device.</param>
        /// <param name="subnetMask">The new subnet mask of the device.</param>
        protected UpdateNetworkAddressOperation(IPAddress networkAddress, IPAddress subnetMask)
        {
            NetworkAddress = networkAddress;
            SubnetMask = subnetMask;
        }

        /// <summary>
        /// Gets the new network address of the device.
        /// </summary>
        public IPAddress NetworkAddress { get; }

        /// <summary>
        /// Gets the new subnet mask of the device.
        /// </summary>
        public IPAddress SubnetMask { get; }

        /// <summary>
        /// Gets the step of the operation.
        /// </summary>
        public UpdateNetworkAddressStep Step
        {
            get { return m_step; }
            protected set
            {
                if (m_step != value)
                {
                    m_step = value;
                    StepChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Step"/> property changes.
        /// </summary>
        public event EventHandler StepChanged;

        /// <summary>
        /// Releases the resources used by the operation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by the operation.
        /// </summary>
        /// <param name="disposing"><c>true</c> when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                StepChanged = null;
        }
    }
}

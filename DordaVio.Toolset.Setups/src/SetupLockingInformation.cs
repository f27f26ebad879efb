using System;
using System.IO;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Defines when a <see cref="PiSetup"/> contains locking data information.
    /// </summary>
    public sealed class SetupLockingInformation : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupLockingInformation"/> class.
        /// </summary>
        /// <param name="data">The data memory stream.</param>
        /// <param name="lockData">The locking data memory stream.</param>
        internal SetupLockingInformation(MemoryStream data, MemoryStream lockData)
        {
            // The streams are kept as given, not copied. This holder then owns them and disposes
            // both when it is disposed.
            this.Data = data;
            this.LockData = lockData;
        }

        /// <summary>
        /// Data memory stream.
        /// </summary>
        public MemoryStream Data { get; private set; }

        /// <summary>
        /// Locking data memory stream.
        /// </summary>
        public MemoryStream LockData { get; private set; }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the streams. On the finalizer path they are left
            // alone, since they are managed objects that may already have been finalized.
            if(disposing)
            {
                // Either stream may be null. A null one is skipped.
                if(this.Data != null)
                {
                    this.Data.Dispose();
                }
                if(this.LockData != null)
                {
                    this.LockData.Dispose();
                }
            }
        }
        /// <summary>
        /// Destructor for <see cref="SetupLockingInformation"/>.
        /// </summary>
        ~SetupLockingInformation()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // After explicit disposal the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }
    }
}

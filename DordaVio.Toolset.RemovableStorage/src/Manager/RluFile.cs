using System;

namespace DordaVio.Toolset.RemovableStorage.Manager
{
    /// <summary>
    /// Represents the File instance on the device.
    /// </summary>
    public sealed class RluFile : IDisposable
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        internal RluFile(RemovableStorageDevice device, RemovableStorageFile file, string filePath, string lastError)
        {
            Device = device;
            RemovableStorageFile = file;
            FilePath = filePath;
            // A non-empty lastError makes HasError true, while a null or empty one leaves it
            // false.
            LastError = lastError;
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        public void Dispose()
        {
            // Nothing is passed as false and there is no finalizer, so the flag is always true
            // here.
            Dispose(true);
        }


        /// <summary>
        /// Disposes the instance.
        /// </summary>
        private void Dispose(bool dispose)
        {
            // Disposes the owned RemovableStorageFile only once; clearing the reference makes a
            // second Dispose call do nothing.
            if (dispose && RemovableStorageFile != null)
            {
                RemovableStorageFile.Dispose();
                // After disposal RemovableStorageFile reads null, so callers must check it before
                // use.
                RemovableStorageFile = null;
            }
        }

        /// <summary>
        /// Gets the device.
        /// </summary>
        public RemovableStorageDevice Device { get; private set; }

        /// <summary>
        /// Gets the rlu file.
        /// </summary>
        public RemovableStorageFile RemovableStorageFile { get; private set; }

        /// <summary>
        /// Gets file path.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the last error during extraction.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Gets if hasError
        /// </summary>
        public bool HasError { get { return !string.IsNullOrEmpty(LastError); } }
    }
}

using System;
using System.IO;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The dynamic data sets of setups cached to be sent to a device as updates (patches of the
    /// dynamic data sets a device already holds), one folder per setup identifier, laid out as
    /// the <see cref="SendCache"/> lays out whole setups.
    /// </summary>
    public static class UpdateCache
    {
        private const string s_updateCacheFolderName = "Cached Updates";

        private static string s_cacheDirectory;

        /// <summary>
        /// Gets the folder the updates are cached in.
        /// </summary>
        public static string CacheDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(s_cacheDirectory))
                {
                    s_cacheDirectory = ApplicationDetails.GetHiddenSubStore(s_updateCacheFolderName);
                }

                return s_cacheDirectory;
            }
        }

        /// <summary>
        /// Caches the dynamic data sets to send as updates to a device that runs the setup given,
        /// replacing any cached before for it.
        /// </summary>
        /// <param name="store">The data sets to send.</param>
        /// <param name="setupIdentifier">The identifier of the setup the device runs.</param>
        public static void CacheStore(IDataSetStore store, Guid setupIdentifier)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            if (setupIdentifier == Guid.Empty)
                throw new ArgumentException("The empty GUID is not a suitable value.", nameof(setupIdentifier));

            // The store is written to a working folder first and moved into place afterwards, so
            // readers never see a half-written folder.
            string workingDirectory = BaseCache.CreateWorkingDirectory(CacheDirectory);
            try
            {
                BaseCache.SaveDataSetStoreToDirectory(store, workingDirectory);
                BaseCache.CreateStoreDataSet(store, workingDirectory);

                string storeDirectory = Path.Combine(CacheDirectory, setupIdentifier.ToString());
                if (Directory.Exists(storeDirectory))
                {
                    IOOperation.PerformWithRetries(() => { Directory.Delete(storeDirectory, recursive: true); return true; });
                }

                if (BaseCache.MoveDirectory(workingDirectory, storeDirectory))
                {
                    BaseCache.DeleteLockFile(storeDirectory);
                }
            }
            finally
            {
                if (Directory.Exists(workingDirectory))
                {
                    IOOperation.PerformWithRetries(() => { Directory.Delete(workingDirectory, recursive: true); return true; });
                }
            }
        }

        /// <summary>
        /// Opens the cached dynamic data sets of a setup.
        /// </summary>
        /// <param name="setupIdentifier">The identifier of the setup.</param>
        /// <param name="deleteStoreCacheAfterSend"><c>true</c> to delete the cached data sets when the store is disposed.</param>
        /// <param name="dynamicStore">The store, or <c>null</c> when the setup's updates are not cached.</param>
        /// <returns><c>true</c> if the setup's updates are cached.</returns>
        public static bool TryRetrieve(Guid setupIdentifier, bool deleteStoreCacheAfterSend, out IDataSetStore dynamicStore)
        {
            dynamicStore = null;

            string storeDirectory = Path.Combine(CacheDirectory, setupIdentifier.ToString());
            if (Directory.Exists(storeDirectory))
            {
                dynamicStore = new ReadOnlyDataSetStore(storeDirectory, string.Empty, deleteStoreCacheAfterSend);
            }

            return dynamicStore != null;
        }
    }
}

using System;
using System.IO;
using DordaVio;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A class to manage the cache of setups for the WhipLash send process.
    /// </summary>
    public static class SendCache
    {
        #region instance variables

        /// <summary>
        /// Cached on first read of CacheDirectory; stays null until then, so nothing touches the
        /// user store before the cache is used.
        /// </summary>
        private static string s_cacheDirectory;

        /// <summary>
        /// Built from CacheDirectory on first read, and the directory is created at that moment.
        /// </summary>
        private static string s_workingSubDirectory;

        /// <summary>
        /// A constant value that represents the name of the directory in the user store that wll be the send cache.
        /// </summary>
        private const string s_setupCacheFolderName = "Cached Setups";

        /// <summary>
        /// Source tag passed with every log entry this class writes.
        /// </summary>
        private const string s_source = nameof(SendCache);

        #endregion

        #region properties

        /// <summary>
        /// Returns the cache directory path: a hidden sub-directory in the user store.
        /// </summary>
        public static string CacheDirectory
        {
            get
            {
                // Null and empty both trigger the lookup, so a failed or empty result is retried
                // on the next read rather than kept.
                if (string.IsNullOrEmpty(s_cacheDirectory))
                {
                    s_cacheDirectory = ApplicationDetails.GetHiddenSubStore(s_setupCacheFolderName);
                }

                return s_cacheDirectory;
            }
        }

        /// <summary>
        /// Returns the work-in-progress cache directory path.
        /// </summary>
        private static string WorkingSubDirectory
        {
            get
            {
                // The "Temp" folder is created only on the first read in the process; if it is
                // deleted later, this path is returned without being recreated.
                if (string.IsNullOrEmpty(s_workingSubDirectory))
                {
                    // Working copies are built under the cache root, so the final move stays
                    // inside the same tree.
                    s_workingSubDirectory = Path.Combine(CacheDirectory, "Temp");
                    Directory.CreateDirectory(s_workingSubDirectory);
                }

                return s_workingSubDirectory;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Ensures store is cached.
        /// </summary>
        /// <param name="dataSetStore">The data set store to be cached.</param>
        /// <param name="dynamicDataSetStore">The dynamic data set store.</param>
        /// <param name="blobStore">The BLOB store.</param>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <exception cref="ArgumentNullException">dataSetStore is null</exception>
        /// <exception cref="ArgumentException">The empty GUID is not a suitable value - setupIdentifier</exception>
        public static void EnsureStoresAreCached(IDataSetStore dataSetStore, 
                                                 IDataSetStore dynamicDataSetStore,
                                                 IBlobStore blobStore, 
                                                 Guid setupIdentifier)
        {
            // A null dynamic store or blob store is allowed and simply skipped; only the main
            // store is required.
            if (dataSetStore == null)
            {
                throw new ArgumentNullException("dataSetStore");
            }

            // The identifier becomes the cache folder name, so the empty GUID would give one
            // shared folder for every setup that lacks an identifier.
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentException("The empty GUID is not a suitable value.", "setupIdentifier");
            }

            // An existing folder for this identifier is reused as is, with no check that its
            // contents match the stores passed in.
            if (!Contains(setupIdentifier))
            {
                Log.Add(Severity.Information, s_source, "Preparing to add setup to cache...");
                bool success = false;

                // The store is written to a working folder first and moved into place afterwards,
                // so readers never see a half-written setup folder.
                string tempDestinationPath = BaseCache.CreateWorkingDirectory(WorkingSubDirectory);

                // The blobs are added to the caller's store as an extra data set in the PC private
                // store, so the caller's object is changed as well as the cached copy.
                if (blobStore != null)
                {
                    dataSetStore.Stores[DataSetStoreOperations.PCPrivateStoreName]
                                .DataSets.Add(DataSetStoreOperations.BlobsDataSetName, blobStore.ToStream());
                }

                try
                {
                    Log.Add(Severity.Information, s_source, "Saving dataset store...");
                    BaseCache.SaveDataSetStoreToDirectory(dataSetStore, tempDestinationPath);

                    Log.Add(Severity.Information, s_source, "Creating store dataset...");
                    BaseCache.CreateStoreDataSet(dataSetStore, tempDestinationPath);

                    // The dynamic store goes in a sub-folder of the same working folder, so one
                    // move carries both stores into the cache.
                    if (dynamicDataSetStore != null)
                    {
                        var dynamicStoreDestPath = Path.Combine(tempDestinationPath,
                            DataSetStoreOperations.DynamicDataSetsDirectoryName);
                        Directory.CreateDirectory(dynamicStoreDestPath);

                        Log.Add(Severity.Information, s_source, "Saving dynamic dataset store...");
                        BaseCache.SaveDataSetStoreToDirectory(dynamicDataSetStore, dynamicStoreDestPath);

                        Log.Add(Severity.Information, s_source, "Creating dynamic store dataset...");
                        BaseCache.CreateStoreDataSet(dynamicDataSetStore, dynamicStoreDestPath);
                    }

                    Log.Add(Severity.Information, s_source, "Moving store to cache...");
                    // This changes the process-wide current directory, which affects every
                    // relative path used anywhere in the process afterwards.
                    Directory.SetCurrentDirectory(CacheDirectory);
                    string destinationPath = Path.Combine(CacheDirectory, setupIdentifier.ToString());

                    // A false result is logged as "already present", which assumes another writer
                    // moved the same setup in first.
                    if (BaseCache.MoveDirectory(tempDestinationPath, destinationPath))
                    {
                        success = true;
                        Log.Add(Severity.Information, s_source, "Cleaning up lock...");
                        // The lock file is removed only after a successful move, from the setup's
                        // final location.
                        BaseCache.DeleteLockFile(destinationPath);
                    }
                }
                finally
                {
                    // After a successful move the working folder no longer exists, so this deletes
                    // only what is left from a failed or abandoned attempt. Deletion is retried
                    // because files may still be held open briefly.
                    if (Directory.Exists(tempDestinationPath))
                    {
                        Log.Add(Severity.Information, s_source, "Cleaning up directory...");
                        IOOperation.PerformWithRetries(() => { Directory.Delete(tempDestinationPath, recursive: true); return true; });
                    }
                }

                // An exception thrown in the try block skips this logging and goes to the caller
                // once the working folder has been cleaned up.
                if (success)
                {
                    Log.Add(Severity.Information, s_source, "Setup added to cache");
                }
                else
                {
                    Log.Add(Severity.Information, s_source, "Failed to add setup to cache (already present)");
                }
            }
            else
            {
                Log.Add(Severity.Warning, s_source, "Using previously cached setup...");
            }
        }

        /// <summary>
        /// Saves the specified store to a directory as a set of data sets.
        /// </summary>
        /// <param name="store">The store to save.</param>
        /// <param name="directoryPath">The directory path.</param>
        public static void SaveDataSetStoreToDirectory(IDataSetStore store, string directoryPath)
        {
            BaseCache.SaveDataSetStoreToDirectory(store, directoryPath);
        }

        /// <summary>
        /// Tries to retrieve the store with the specified identifier from the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="store">The store.</param>
        /// <returns><c>true</c> if the requested setup data is already in the cache, otherwise <c>false</c>.</returns>
        public static bool TryRetrieve(Guid setupIdentifier, out IDataSetStore store)
        {
            // Only the main store is returned; the dynamic store is opened and disposed by the
            // overload that follows.
            return TryRetrieve(setupIdentifier, deleteStoreCacheAfterSend: false, store: out store);
        }

        /// <summary>
        /// Tries to retrieve the store with the specified identifier from the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="store">The store.</param>
        /// <param name="dynamicStore">The dynamic store.</param>
        /// <returns><c>true</c> if the requested setup data is already in
        /// the cache, otherwise <c>false</c>.</returns>
        public static bool TryRetrieve(Guid setupIdentifier, out IDataSetStore store, out IDataSetStore dynamicStore)
        {
            return TryRetrieve(setupIdentifier, deleteStoreCacheAfterSend: false, 
                               store: out store, dynamicStore: out dynamicStore);
        }

        /// <summary>
        /// Tries to retrieve the store with the specified identifier from the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="deleteStoreCacheAfterSend">if set to <c>true</c> the resulting store data and cached store will be deleted after being opened.
        /// Use this when saving a newly-touched setup to the cache.</param>
        /// <param name="store">The store.</param>
        ///  <returns><c>true</c> if the requested setup data is already in
        /// the cache, otherwise <c>false</c>.</returns>
        public static bool TryRetrieve(Guid setupIdentifier, bool deleteStoreCacheAfterSend, out IDataSetStore store)
        {
            // The dynamic store is opened only so that it can be disposed at once, since this
            // overload has no way to hand it back.
            bool tryRetrieveResult = TryRetrieve(setupIdentifier, deleteStoreCacheAfterSend,
                out store, out IDataSetStore dynamicWrapper);

            dynamicWrapper?.Dispose();

            return tryRetrieveResult;
        }

        /// <summary>
        /// Tries to retrieve the store with the specified identifier from the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="deleteStoreCacheAfterSend">if set to <c>true</c> the resulting store data and cached store will be deleted after being opened.
        /// Use this when saving a newly-touched setup to the cache.</param>
        /// <param name="store">The store.</param>
        /// <param name="dynamicStore">The dynamic store.</param>
        /// <returns><c>true</c> if the requested setup data is already in the cache, otherwise <c>false</c>.</returns>
        public static bool TryRetrieve(Guid setupIdentifier, bool deleteStoreCacheAfterSend, 
                                       out IDataSetStore store, out IDataSetStore dynamicStore)
        {
            // Both outputs are null unless the setup folder exists. The dynamic store can still be
            // null when the main store is found, because that setup was cached without one.
            store = null;
            dynamicStore = null;

            string storeDirectory = Path.Combine(CacheDirectory, setupIdentifier.ToString());
            if (Directory.Exists(storeDirectory))
            {
                // Only the main store receives the delete-after-send flag; the dynamic store below
                // is always opened with false.
                store = new ReadOnlyDataSetStore(storeDirectory, string.Empty, deleteStoreCacheAfterSend);

                var dynamicStorePath = Path.Combine(storeDirectory, DataSetStoreOperations.DynamicDataSetsDirectoryName);
                if (Directory.Exists(dynamicStorePath))
                {
                    dynamicStore = new ReadOnlyDataSetStore(dynamicStorePath, string.Empty, false);
                }
            }

            return store != null;
        }

        /// <summary>
        /// Returns whether or not the cache contains the specified setup.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <returns><c>true</c> if the cache contains the specified setup, <c>false</c> otherwise.</returns>
        public static bool Contains(Guid setupIdentifier)
        {
            // Presence is judged by the folder existing, not by its contents.
            return Directory.Exists(Path.Combine(CacheDirectory, setupIdentifier.ToString()));
        }
        #endregion
    }
}

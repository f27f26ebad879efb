/*
 * Opens read-only data set stores from a package stream or a directory, and supplies the fixed
 * names used for stores, data sets, locks and directory entries. Both stream-based getters go
 * through GetStore, which wraps the stream in a ReadOnlyDataSetStore under a fixed store name. The
 * directory getter takes the store name from the last path segment instead. The class keeps no
 * state, and each name property returns a constant string.
 */
using System;
using System.IO;

namespace DordaVio.Toolset
{
    public static class DataSetStoreOperations
    {
        /// <summary>
        /// The true flag turns any call into a compile error, so this method only forwards to
        /// SendCache for code already built against it.
        /// </summary>
        [Obsolete("Call SendCache.SaveDataSetStoreToDirectory instead", true)]
        public static void SaveDataSetStoreToDirectory(IDataSetStore store, string directoryPath)
        {
            SendCache.SaveDataSetStoreToDirectory(store, directoryPath);
        }


        public static IDataSetStore GetPCPrivateDataSetStore(Stream packageStream)
        {
            // The store is looked up under "PC" through PCPrivateStoreName.
            return GetStore(packageStream, PCPrivateStoreName);
        }

        public static IDataSetStore GetMetadataStore(Stream packageStream)
        {
            return GetStore(packageStream, MetadataStoreName);
        }

        public static IDataSetStore GetDataSetStoreFromDirectory(string directoryPath)
        {
            // Null and empty paths are rejected alike with ArgumentNullException.
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentNullException("directoryPath");
            }
            // Path.GetFileName keeps only the last segment, so "stores\PC" names the store "PC". A
            // path ending in a separator gives an empty name.
            var name = Path.GetFileName(directoryPath);
            return new ReadOnlyDataSetStore(directoryPath, name, false);
        }

        /// <summary>
        /// Returns data set store by store name data set name
        /// </summary>
        private static IDataSetStore GetStore(Stream packageStream, string storeName)
        {
            return new ReadOnlyDataSetStore(packageStream, storeName);
        }

        /// <summary>
        /// The data set name is taken from the store name, so both read "PC".
        /// </summary>
        public static string PCPrivateDataSetName { get { return PCPrivateStoreName; } }
        public static string PCPrivateStoreName { get { return "PC"; } }

        // metadata description data sets
        public static string BlobsDataSetName { get { return "Blobs"; } }
        /// <summary>
        /// MetadataStoreName returns the same "Metadata" string, so the store and this data set
        /// share one name.
        /// </summary>
        public static string MetadataDataSetName { get { return "Metadata"; } }
        public static string MetadataStoreName { get { return "Metadata"; } }    // store for public and private calibrations
        public static string MetadataRedirectDataSetName { get { return "MetaRedirect"; } }    // store for redirects to legacy packages

        public static string SetupNameDataSetName { get { return "SetupFileName"; } }
        public static string SetupDataSetName { get { return "Setup.Binary"; } }    // UID is assumed from the name of the store

        public static string CapabilitiesDataSetName { get { return "Capabilities.token"; } }    // device capabillities ID
        public static string MetadataVersionDataSetName { get { return "MetadataVersion"; } }    // protocal metadata format version used to deserialize metadata

        // locks
        public static string VariantLockDataSetName { get { return "Variant.lock"; } }
        public static string SetupLockDataSetName { get { return "Setup.lock"; } }

        // directory apis
        public static string StoreDataSetName { get { return ".store"; } }
        public static string DynamicDataSetsDirectoryName { get { return "~Dynamic"; } }
        public static string ChannelDatabaseSnapshotName { get { return "channels.tcl"; } }
        public static string ExtendedPropertiesDataSetName { get { return "ExtendedProperties"; } }

        public static string ChangelogDataSetName { get { return "Changelog"; } }

        public static string UnableToLoadPCPrivateDataSetErrorMessage
        {
            // The text comes from the resource table rather than a literal, so it may vary with
            // the resource culture.
            get { return Properties.Resources.UnableToLoadPCPrivateDataSet; }
        }
    }
}

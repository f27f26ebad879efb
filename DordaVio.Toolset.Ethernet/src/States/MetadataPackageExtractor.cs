/*
 * Moves metadata from a PC-private dataset store into the caches. When no dataset name ends with
 * the metadata package extension, only the channel-database snapshot, if present, is imported.
 * Otherwise the first such legacy package is copied to a temporary file and opened. If it is
 * compatible, it updates the metadata cache, merges its channel snapshot and caches capabilities.
 * The temporary file is deleted whether or not these steps succeed.
 */
using System;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;


namespace DordaVio.Toolset.Ethernet.States
{
    class MetadataPackageExtractor
    {
        private const string s_logSource = "MetadataPackageExtractor";

        /// <summary>
        /// Errors from building the store or reading the legacy package are not caught here and
        /// reach the caller; InitializingState handles FileFormatException by removing the cache
        /// entry.
        /// </summary>
        public static void ExtractFromPcPrivate(Stream packageStream, MetadataCache metadataCache, IChannelDatabase channelDatabase)
        {
            using (var pcPrivateStore = DataSetStoreOperations.GetPCPrivateDataSetStore(packageStream))
            {
                // The extension match ignores case; if several datasets match, only the first is
                // used.
                var legacyMetadataDataSet = pcPrivateStore.DataSets.FirstOrDefault(x => x.EndsWith(MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase));
                
                if (legacyMetadataDataSet == null)
                {
                    if (pcPrivateStore.DataSets.TryGetValue(DataSetStoreOperations.ChannelDatabaseSnapshotName, out Stream channelDbStream))
                    {
                        // Since we want to merge the channel database, we want to ensure the metadata channel database snapshot is at the first position.
                        channelDbStream.Seek(0, SeekOrigin.Begin);
                        try
                        {
                            channelDatabase.Import(channelDbStream, false);
                        }
                        catch (IOException ex)
                        {
                            // A failed snapshot import is only a warning; the method still returns
                            // normally.
                            Log.Add(Severity.Warning, s_logSource, 
                                    "Failed to import channel database. Details: {0}", ex.GetDetailedDescription());
                        }
                    }
                    return;
                }

                Log.Add(Severity.Warning, s_logSource, 
                    "Legacy metadata detected. Reading metadata from PC Private.");

                var legacyMetadataStream = pcPrivateStore.DataSets[legacyMetadataDataSet];

                // The package opens from a file path, so the in-memory dataset is written to a
                // temporary file first; the same path is later given to CacheCapabilities.
                string legacyMetadataFilePath = Path.GetTempFileName();
                try
                {
                    using (var fileStream = File.Create(legacyMetadataFilePath))
                    {
                        legacyMetadataStream.Seek(0, SeekOrigin.Begin);
                        legacyMetadataStream.CopyTo(fileStream);
                    }

                    // Leaves the dataset stream rewound after the copy.
                    legacyMetadataStream.Seek(0, SeekOrigin.Begin);
                    using (var legacyMetadata = MetadataPackage.OpenRead(legacyMetadataFilePath))
                    {
                        if (legacyMetadata.IsCompatible)
                        {
                            metadataCache.Update(legacyMetadata);
                            legacyMetadata.MergeChannelDatabaseSnapshot(channelDatabase);
                            SetupPackage.CacheCapabilities(legacyMetadataFilePath);
                        }
                        else
                        {
                            // An incompatible package leaves the metadata cache and channel
                            // database untouched.
                            Log.Add(Severity.Info, s_logSource, "Metadata not compatible with this version of Toolset");
                        }
                    }
                }
                finally
                {
                    // Runs even when opening or merging throws, so the temporary file is removed
                    // in every case.
                    FileExtensions.TryDelete(legacyMetadataFilePath);
                }


            }
        }
    }
}

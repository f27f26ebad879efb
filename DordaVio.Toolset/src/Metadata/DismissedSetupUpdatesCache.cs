using DordaVio.Diagnostics;

using System;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Represents a cache for dismissed setup updates.
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.Metadata.IDismissedSetupUpdatesCache" />
    public class DismissedSetupUpdatesCache : IDismissedSetupUpdatesCache
    {
        //The metadata updates.
        private readonly DismissedMetadataUpdateRecords m_dismissedMetadataUpdates;

        //The model updates
        private readonly DismissedModelUpdateRecords m_dismissedModelUpdates;

        //The root cache folder.
        private readonly string m_cacheRootFolder;
                      
        /// <summary>
        /// Initialises a new instance of the <see cref="DismissedSetupUpdatesCache"/> class.
        /// </summary>
        /// <param name="rootCacheFolder">The root cache folder.</param>
        /// <param name="metadataCache">The metadata cache.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="rootCacheFolder"/> is <c>null</c>
        /// </exception>
        public DismissedSetupUpdatesCache(string rootCacheFolder, MetadataCache metadataCache)
        {
            // Empty is rejected as well as null.
            if (string.IsNullOrEmpty(rootCacheFolder))
                throw new ArgumentNullException(nameof(rootCacheFolder));

            // Each record set receives the same folder; files are kept apart only by their
            // extensions.
            m_cacheRootFolder = rootCacheFolder;
            // The record constructors read existing cache files, creating the folder first if it
            // is missing.
            m_dismissedMetadataUpdates = new DismissedMetadataUpdateRecords(rootCacheFolder, metadataCache);
            m_dismissedModelUpdates = new DismissedModelUpdateRecords(rootCacheFolder, metadataCache);

            // By this point the record constructors have already created the folder if it was
            // missing.
            if (!Directory.Exists(m_cacheRootFolder))
                Directory.CreateDirectory(m_cacheRootFolder);
        }

        /// <summary>
        /// Gets the dismissed metadata cache extension.
        /// </summary>
        /// <value>
        /// The dismissed metadata cache extension.
        /// </value>
        public static string DismissedMetadataUpdateCacheExtension
        {
            get
            {
                // Static so the cache files can be cleared without constructing the cache, which
                // would load every record.
                return DismissedMetadataUpdateRecords.FileExtension;
            }
        }

        /// <summary>
        /// Gets the dismissed model update cache extension.
        /// </summary>
        /// <value>
        /// The dismissed model update cache extension.
        /// </value>
        public static string DismissedModelUpdateCacheExtension
        {
            get
            {
                return DismissedModelUpdateRecords.FileExtension;
            }
        }

        /// <summary>
        /// Gets the setup cache name from a setup file path.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <returns>The cache name</returns>
        private static string GetCacheNameFromFilePath(string setupFilePath)
        {
            // Only the file name without extension is kept, so setups in different folders with
            // the same name share records.
            return Path.GetFileNameWithoutExtension(setupFilePath);  
        }
        /// <summary>
        /// Clears the cache files.
        /// </summary>
        public static void ClearCacheFiles(string cacheRootFolder)
        {
            // Both extensions are cleared from the same folder; files with other extensions there
            // are left alone.
            DismissedMetadataUpdateRecords.DeleteCacheFiles(cacheRootFolder, DismissedMetadataUpdateCacheExtension );
            DismissedModelUpdateRecords.DeleteCacheFiles(cacheRootFolder, DismissedModelUpdateCacheExtension);
        }

        /// <summary>
        /// Marks all metadata updates as ignored for a  setup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <exception cref="ArgumentNullException"><paramref name="setupFilePath"/> is <c>null</c>.</exception>
        public void IgnoreAllMetadataUpdatesForSetup( string setupFilePath)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException( nameof( setupFilePath ));

            // Throws for a path with invalid characters, from Path.GetFileNameWithoutExtension.
            var setupName = GetCacheNameFromFilePath(setupFilePath);

            m_dismissedMetadataUpdates.IgnoreAllUpdates(setupName);
        }

        /// <summary>
        /// Dismisses metadata updates for a setup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="setupKey">The setup key.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// or
        /// <paramref name="setupKey"/> is <c>null</c>
        /// </exception>
        public void DismissMetadataUpdatesForSetup(string setupFilePath, MetadataKey setupKey)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            // Checked here as well as in the records class so the error names this method's
            // parameter.
            if (setupKey == null)
                throw new ArgumentNullException(nameof(setupKey));
            
            var setupName = GetCacheNameFromFilePath(setupFilePath);

            m_dismissedMetadataUpdates.DismissUpdates(setupName,setupKey);
        }
        
        /// <summary>
        /// Determines whether a metadata update is dismissed for a given setup key.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="metadataKey">The setup key.</param>
        /// <returns><c>true</c> if  a metadata update is dismissed; otherwise, <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// </exception>
        public  bool IsMetadataUpdateDismissedForSetup(string setupFilePath, MetadataKey metadataKey)
        {
            //Validate agruments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            // A null key is not rejected here; it passes to the records lookup unchanged.
            var setupName = GetCacheNameFromFilePath(setupFilePath);

            return m_dismissedMetadataUpdates.IsUpdateDismissed(setupName, metadataKey);    
        } 
        
        /// <summary>
        /// Marks all auto coding model updates as ignored for a  setup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        public void IgnoreAllModelUpdatesForSetup(string setupFilePath)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            // Model records share the setup name with metadata records but live in files with a
            // different extension.
            var setupName = GetCacheNameFromFilePath(setupFilePath);

            m_dismissedModelUpdates.IgnoreAllUpdates(setupName);
        }

        /// <summary>
        /// Dismisses model updates for a setup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="setupKey">The setup key.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// or
        /// <paramref name="setupKey"/> is <c>null</c>
        /// </exception>
        public void DismissModelUpdatesForSetup(string setupFilePath, MetadataKey setupKey)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            if (setupKey == null)
                throw new ArgumentNullException(nameof(setupKey));

            var setupName = GetCacheNameFromFilePath(setupFilePath);

            // Model dismissals only apply to auto coding setups; for any other key this call does
            // nothing.
            if (setupKey.IsAutoCoding)
                m_dismissedModelUpdates.DismissUpdates(setupName, setupKey.AutoCodingKey);
        }

        /// <summary>
        /// Determines whether a model update is dismissed for a given setup key.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="autoCodingKey">The setup key.</param>
        /// <returns><c>true</c> if  a model update is dismissed; otherwise, <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// </exception>
        public bool IsModelUpdateDismissedForSetup(string setupFilePath, AutoCodingKey autoCodingKey)
        {
            //Validate agruments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            // Lookup by name only; no record for the name means not dismissed.
            var setupName = GetCacheNameFromFilePath(setupFilePath);

            return m_dismissedModelUpdates.IsUpdateDismissed(setupName, autoCodingKey);
        }

        /// <summary>
        /// Updates the cached metadata and model record for a setup once a user has authorised updates..
        /// Only updates that have failed or have not been authorised are recorderd.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="setupKey">The setup key.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// or
        /// <paramref name="setupKey"/> is <c>null</c>
        /// </exception>
        public void UpdateCachedSetup(string setupFilePath, MetadataKey setupKey)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            if (setupKey == null)
                throw new ArgumentNullException(nameof(setupKey));

            var setupName = GetCacheNameFromFilePath(setupFilePath);

            // Metadata records are pruned for every setup, model records only for auto coding
            // ones.
            m_dismissedMetadataUpdates.UpdateRecords(setupName, setupKey);
            if (setupKey.IsAutoCoding)
                m_dismissedModelUpdates.UpdateRecords(setupName, setupKey.AutoCodingKey);
        }

        /// <summary>
        /// Duplicates a cached setup's records to a new setup.
        /// </summary>
       	/// <param name="oldSetupFilePath">The old setup file path.</param>
        /// <param name="newSetupFilePath">The new setup file path.</param>  
        /// <exception cref="ArgumentNullException">
        /// <paramref name="oldSetupFilePath"/> is <c>null</c>
        /// or
        /// <paramref name="newSetupFilePath"/> is <c>null</c>
        /// </exception>
        public void DuplicateCachedSetup(string oldSetupFilePath, string newSetupFilePath)
        {
            if (string.IsNullOrEmpty(oldSetupFilePath))
                throw new ArgumentNullException(nameof(oldSetupFilePath));

            if (string.IsNullOrEmpty(newSetupFilePath))
                throw new ArgumentNullException(nameof(newSetupFilePath));

            // Both names are derived before any copy, so an invalid path throws before either
            // record set changes.
            var oldSetupName = GetCacheNameFromFilePath(oldSetupFilePath);
            var newSetupName = GetCacheNameFromFilePath(newSetupFilePath);

            // Copies are independent; if the model copy throws, the metadata copy has already
            // happened.
            m_dismissedMetadataUpdates.CopyRecords(oldSetupName, newSetupName);
            m_dismissedModelUpdates.CopyRecords(oldSetupName, newSetupName);
        }

        /// <summary>
        /// Removes the records for when a setup is removed or the entire  package  item is removed.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupFilePath"/> is <c>null</c>
        /// </exception>
        public void RemoveCachedSetup(string setupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));

            var setupName = GetCacheNameFromFilePath(setupFilePath);

            // Deleting is a no-op for setups with no records, so this can run for any removed
            // setup.
            m_dismissedMetadataUpdates.DeleteRecords(setupName);
            m_dismissedModelUpdates.DeleteRecords(setupName);
        }

        /// <summary>
        /// Renames a cached setup's records.
        /// </summary>
        /// <param name="oldSetupFilePath">The old setup file path.</param>
        /// <param name="newSetupFilePath">The new setup file path.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="oldSetupFilePath"/> is <c>null</c>
        /// or
        /// <paramref name="newSetupFilePath"/> is <c>null</c>
        /// </exception>
        public void RenameCachedSetup(string oldSetupFilePath, string newSetupFilePath)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(oldSetupFilePath))
                throw new ArgumentNullException(nameof(oldSetupFilePath));

            if (string.IsNullOrEmpty(newSetupFilePath))
                throw new ArgumentNullException(nameof(newSetupFilePath));

            var oldSetupName = GetCacheNameFromFilePath(oldSetupFilePath);
            var newSetupName = GetCacheNameFromFilePath(newSetupFilePath);

            // Metadata records move first; a failure moving model records leaves the two sets
            // under different names.
            m_dismissedMetadataUpdates.MoveRecords(oldSetupName, newSetupName);
            m_dismissedModelUpdates.MoveRecords(oldSetupName, newSetupName);
        }
    }
}

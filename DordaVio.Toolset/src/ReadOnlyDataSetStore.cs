/*
 * Opens a store read-only in one of two ways: from a directory holding data-sets and sub-stores,
 * or from a single stream. The directory form also reads an optional store metadata file for the
 * remote-device settings. Dispose can delete the whole directory if the constructor was asked to.
 */
using System;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a Read Only Dataset Store
    /// </summary>
    internal sealed class ReadOnlyDataSetStore : DataSetStore
    {
        #region Fields

        /// <summary>
        /// Makes Dispose act once, so a second call does not try to delete the directory again.
        /// </summary>
        private bool m_haveDisposed;
        private readonly string m_directory;
        private readonly bool m_deleteStoreCacheOnDispose;
        private const string s_source = "ReadOnlyDataSetStore";

        #endregion
        #region Construction

        /// <summary>
        /// Directory based read only dataset store
        /// </summary>
        internal ReadOnlyDataSetStore(string directory, string name, bool deleteStoreCacheOnDispose)
            : base(name, true)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            m_directory = directory;
            m_deleteStoreCacheOnDispose = deleteStoreCacheOnDispose;

            this.DataSets = new ReadOnlyDataSetCollection(m_directory);
            Stores = new ReadOnlyDataSetStoreCollection(m_directory);

            string storeDataSetFilePath = Path.Combine(m_directory, DataSetStoreOperations.StoreDataSetName);

            // If there is no metadata file, the remote-device properties keep whatever values the
            // base class gives them.
            if (Directory.GetFiles(m_directory).Contains(storeDataSetFilePath))
            {
                // Fields are read in a fixed binary order, so this order must match the order in
                // which the file is written.
                using (BinaryReader reader = new BinaryReader(File.OpenRead(storeDataSetFilePath)))
                {
                    int vers = reader.ReadInt32();
                    // A file written by a newer version is rejected rather than read with a layout
                    // it may not follow.
                    if (vers > BaseCache.CurrentStoreFileVersion)
                    {
                        throw new IOException(Toolset.Properties.Resources.StoreFileVersionTooNew);
                    }
                    IsForRemoteDevice = reader.ReadBoolean();
                    RemoteDeviceOffset = reader.ReadInt32();
                    FlattenDirectoryStructureOnSend = reader.ReadBoolean();
                    DataSetToSendLast = reader.ReadString();
                    // Version 1 files end after DataSetToSendLast. Later versions add a presence
                    // flag: with version 2 and a false flag,
                    // CanBeUsedAsRemoteDevicePCSpecificStore is left unchanged.
                    if (vers > 1)
                    {
                        if (reader.ReadBoolean())
                        {
                            CanBeUsedAsRemoteDevicePCSpecificStore = reader.ReadBoolean();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the directory unset and the delete flag false, so disposing this form deletes
        /// nothing.
        /// </summary>
        internal ReadOnlyDataSetStore(Stream stream, string name) : base(name, true)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            this.DataSets = new ReadOnlyDataSetCollection(stream, StreamContentType);
        }

        /// <summary>
        /// Dispose operation for Read Only Dataset Store
        /// </summary>
        /// <param name="disposing">Is true if managed resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!m_haveDisposed)
                {
                    if (m_deleteStoreCacheOnDispose)
                    {
                        if (Directory.Exists(m_directory))
                        {
                            // The data-sets are closed first, ahead of the recursive delete.
                            CloseDataSets();
                            Log.Add(Severity.Medium, s_source, "Deleting: {0}", m_directory);
                            IOOperation.PerformWithRetries(() =>
                            {
                                Directory.Delete(m_directory, true);
                                return true;
                            });
                        }
                    }
                    m_haveDisposed = true;
                }
            }
            // Runs on every call, including repeat calls and finalizer calls.
            base.Dispose(disposing);
        }

        #endregion

    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Properties;


namespace DordaVio.Toolset
{
    /// <summary>
    /// Implements a cache of PC Private data-sets, complete with eviction of old data-sets.
    /// </summary>
    public class PCPrivateDataSetCache
    {
        #region Fields

        /// <summary>
        /// Pruning gives up silently if another pruner holds the mutex for longer than this.
        /// </summary>
        private static readonly TimeSpan s_pruningWaitTimeOut = TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// Static, so every cache instance in the process serialises file access on one lock, even
        /// for different directories.
        /// </summary>
        private static readonly object s_fileLock = new object();
        private readonly string m_directoryPath;
        private readonly string m_tempDirectoryPath;
        /// <summary>
        /// Holds s_true or s_false; Interlocked.Exchange flips it once so pruning is queued at most
        /// once per instance.
        /// </summary>
        private int m_havePrunedCacheThisInstance;
        private const int s_true = 1;
        private const int s_false = 0;
        /// <summary>
        /// Number of files passed to EraseOldestFile as the depth for the cache directory.
        /// </summary>
        private const int s_cacheDepth = 1000;
        private const string s_source = "PC Private Cache";
        private const string s_temporaryStorageLocation = "Temp";
        /// <summary>
        /// A fresh name per instance, so the named mutex only excludes pruners sharing this
        /// instance.
        /// </summary>
        private readonly string m_mutexName = Guid.NewGuid().ToString();
        private List<Action<Guid>> m_dataSetCopiedInCallbacks = new List<Action<Guid>>();
        private object m_dataSetCopiedInCallbacksLock = new object();

        #endregion Fields

        #region Construction

        /// <summary>
        /// Initialize a new instance of the PCPrivateDataSetCache class.
        /// </summary>
        /// <param name="directoryPath">Path to the directory containing cached files.</param>
        public PCPrivateDataSetCache(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentNullException("directoryPath");
            }
            m_directoryPath = directoryPath;
            m_tempDirectoryPath = Path.Combine(directoryPath,
                s_temporaryStorageLocation);
            Directory.CreateDirectory(m_tempDirectoryPath);
        }

        #endregion Construction

        #region Methods

        /// <summary>
        /// Opens a data-set for reading.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="stream">Stream instance.</param>
        /// <returns><c>true</c> if the stream was opened, <c>false</c> otherwise. This will
        /// generally only throw exceptions related to incorrect input.</returns>
        public bool TryOpenDataSetRead(Guid setupIdentifier, out Stream stream)
        {
            // Guid.Empty is treated as a missing identifier.
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("setupIdentifier");
            }

            stream = null;
            string path = FilePathFromGuid(setupIdentifier);

            // Checking existence and opening must be atomic against Remove, pruning and
            // CacheStream moves, otherwise the file could vanish between the two calls.
            lock (s_fileLock)               //Both FileExists and FileOpenRead have to be in the lock
            {
                if (File.Exists(path))
                {
                    try
                    {
                        stream = File.OpenRead(path);
                    }
                    catch (FileNotFoundException)
                    {
                        //Swallow exception to gracefully handle queued ECU Data Download request
                    }
                }
            }
            // The returned stream belongs to the caller, who must dispose it.
            return stream != null;
        }

        /// <summary>
        /// Opens a data-set for creation.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <returns>A stream for writing the data-set.</returns>
        public Stream OpenDataSetCreate(Guid setupIdentifier)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("setupIdentifier");
            }

            // The first create or copy-in on this instance triggers a background prune; later
            // calls skip it.
            if (Interlocked.Exchange(ref m_havePrunedCacheThisInstance, s_true) == s_false)
            {
                ThreadPool.QueueUserWorkItem(PruneCacheThreadProc);
            }

            // Writing goes to a unique temp file and only appears under the final name when the
            // stream is disposed, so readers never see a partial file.
            return new CacheStream(TempFilePathFromGuid(), FilePathFromGuid(setupIdentifier));
        }

        /// <summary>
        /// Copies in the specified data-set.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <param name="dataSetStream">The data-set stream.</param>
        public void CopyDataSetIn(Guid setupIdentifier, Stream dataSetStream)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("setupIdentifier");
            }

            if (dataSetStream == null)
            {
                throw new ArgumentNullException("dataSetStream");
            }

            if (Interlocked.Exchange(ref m_havePrunedCacheThisInstance, s_true) == s_false)
            {
                ThreadPool.QueueUserWorkItem(PruneCacheThreadProc);
            }

            lock (s_fileLock)
            {
                using (Stream outStream = new CacheStream(TempFilePathFromGuid(), FilePathFromGuid(setupIdentifier)))
                {
                    // Rewinds first, so the source must be seekable and is copied in full whatever
                    // its current position.
                    dataSetStream.Seek(default(int), SeekOrigin.Begin);
                    dataSetStream.CopyTo(outStream);
                }
            }

            // Raised outside the file lock so callbacks can call back into the cache without
            // holding it.
            OnDataSetCopiedIn(setupIdentifier);
        }

        /// <summary>
        /// Called after a data-set is copied into the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        private void OnDataSetCopiedIn(Guid setupIdentifier)
        {
            List<Action<Guid>> callbacks;


            lock (m_dataSetCopiedInCallbacksLock)
            {
                // A snapshot lets callbacks subscribe or unsubscribe during notification without
                // altering the list being walked.
                callbacks = new List<Action<Guid>>(m_dataSetCopiedInCallbacks);
            }
            // Callbacks run on the caller's thread; an exception from one stops the rest and
            // escapes CopyDataSetIn.
            callbacks.ForEach((callback) => { callback(setupIdentifier); });
        }


        /// <summary>
        /// Subscribes to the data-set copied in event.
        /// </summary>
        /// <param name="callback">The callback to invoke with the setup identifier.</param>
        public void SubscribeDataSetCopiedIn(Action<Guid> callback)
        {
            lock (m_dataSetCopiedInCallbacksLock)
            {
                // Duplicates are allowed and are each invoked; Remove takes away only one
                // occurrence.
                m_dataSetCopiedInCallbacks.Add(callback);
            }
        }

        /// <summary>
        /// Unsubscribes from the data-set copied in event.
        /// </summary>
        /// <param name="callback">The callback to remove.</param>
        public void UnsubscribeDataSetCopiedIn(Action<Guid> callback)
        {
            lock (m_dataSetCopiedInCallbacksLock)
            {
                m_dataSetCopiedInCallbacks.Remove(callback);
            }
        }

        /// <summary>
        /// Determines whether the cache contains the specified data-set.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <returns><c>true</c> if the cache contains the specified data-set, <c>false</c> otherwise.</returns>
        public bool Contains(Guid setupIdentifier)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("setupIdentifier");
            }

            bool result;
            lock (s_fileLock)
            {
                result = File.Exists(FilePathFromGuid(setupIdentifier));
            }
            return result;
        }

        /// <summary>
        /// Removes the specified file from the cache.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        public void Remove(Guid setupIdentifier)
        {
            if (setupIdentifier == Guid.Empty)
            {
                throw new ArgumentNullException("setupIdentifier");
            }

            Log.Add(Severity.Low, s_source, "Removing PC-Private for setup {0}", setupIdentifier.ToString("B"));
            lock (s_fileLock)
            {
                IOOperation.PerformWithRetries(() =>
                {
                    // File.Delete does not throw for a missing file, so removing an uncached setup
                    // is harmless.
                    File.Delete(FilePathFromGuid(setupIdentifier));
                    return true;
                });
            }
        }

        #endregion Methods

        #region Private methods

        /// <summary>
        /// Calculates a directory path based on a global unique identifier - which was generally
        /// used as a setup identifier.
        /// </summary>
        /// <param name="setupIdentifier">The setup identifier.</param>
        /// <returns>The path on disk to the specified file.</returns>
        private string FilePathFromGuid(Guid setupIdentifier)
        {
            // The "D" format gives hyphenated lowercase names with no braces, which is the on-disk
            // key for each setup.
            return Path.Combine(m_directoryPath, setupIdentifier.ToString("D",
                CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets a file path in which to put a temporary file.
        /// </summary>
        /// <returns>An absolute path on disk.</returns>
        private string TempFilePathFromGuid()
        {
            // A new Guid per call keeps concurrent writers of the same setup from sharing a temp
            // file.
            return Path.Combine(m_tempDirectoryPath, Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Thread procedure for pruning the cache.
        /// </summary>
        /// <param name="threadInfo">thread state object, supposed to be ignored.</param>
        private void PruneCacheThreadProc(object threadInfo)
        {
            // The thread-pool state argument is not used.
            using (Mutex mutex = new Mutex(false, m_mutexName))
            {
                if (mutex.WaitOne(s_pruningWaitTimeOut))
                {
                    try
                    {
                        lock (s_fileLock)
                        {
                            // Runs under the file lock so no file is erased while it is being
                            // opened, checked or moved in.
                            PathHelper.EraseOldestFile(m_directoryPath, null, null, s_cacheDepth);
                        }
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        #endregion Private methods

        #region CacheStream

        /// <summary>
        /// Implements a stream into which a data-set is written. The stream first writes into a
        /// temporary file, then copies itself into the correct file when the stream is disposed.
        /// </summary>
        private sealed class CacheStream : FileStream
        {
            private readonly string m_eventualFileName;

            //**********************************************************
            /// <summary>
            /// Initialize a new instance of the CacheStream class.
            /// </summary>
            /// <param name="tempFileName">Path of the temporary file written to.</param>
            /// <param name="eventualFileName">Path the file is moved to on disposal.</param>
            public CacheStream(string tempFileName, string eventualFileName)
                : base(tempFileName, FileMode.Create)
            {
                m_eventualFileName = eventualFileName;
            }

            //**********************************************************
            /// <summary>
            /// Override to perform the move of the file from the temporary location to the
            /// permanent one.
            /// </summary>
            /// <param name="disposing">Is true if managed resources should be disposed; otherwise,
            /// false.
            /// </param>
            protected override void Dispose(bool disposing)
            {
                // The base file is closed first; the move below would fail while this stream still
                // held the handle.
                base.Dispose(disposing);
                if (disposing)
                {
                    lock (s_fileLock)
                    {
                        IOOperation.PerformWithRetries(() =>
                        {
                            // If the setup already exists, the first writer wins and the new temp
                            // file is discarded instead of overwriting.
                            if (File.Exists(m_eventualFileName))
                            {
                                File.Delete(Name);
                            }
                            else
                            {
                                File.Move(Name, m_eventualFileName);
                            }
                            return true;
                        });
                    }
                }
            }

            //**********************************************************
        }

        #endregion CacheStream
    }
}

using DordaVio.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// An updates cache record. Holds the updates dismissed for a setup.
    /// </summary>
    public class DismissedSetupUpdateRecord<T>
       where T: ISerializableKey
    {
        /// <summary>
        /// The current version number
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// The log source name
        /// </summary>
        private const string s_logSource = "DismissedSetupUpdateRecord";
               
        //Internal flag which marks all updates as ignored from this setup.
        private bool m_isIgnored;

        //Internal collection of dismissed updates.
        private readonly HashSet<T> m_dismissed;

        //The equality comparer
        private readonly IEqualityComparer<T> m_equalityComparer;
        /// <summary>
        /// Builds one key from the reader; used for every entry of a loaded file.
        /// </summary>
        private readonly Func<BinaryReader, T> m_creator;       

        /// <summary>
        /// Initialises a new instance of the <see cref="DismissedSetupUpdateRecord{T}"/> class.
        /// </summary>
        /// <param name="equalityComparer">The equality comparer.</param>
        /// <param name="creator">The factory creator.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="equalityComparer"/> is <c>null</c>
        /// or
        /// <paramref name="creator"/> is <c>null</c>
        /// </exception>
        public DismissedSetupUpdateRecord(IEqualityComparer<T> equalityComparer, Func<BinaryReader,T> creator)
        {
            // The same comparer drives the hash set, so dismissals match by its rules, not by
            // reference.
            if (equalityComparer == null)
                throw new ArgumentNullException(nameof(equalityComparer));

            if (creator == null)
                throw new ArgumentNullException(nameof(creator));

            m_equalityComparer = equalityComparer;
            m_creator = creator;

            //Initialise the update cache.
            m_dismissed = new HashSet<T>(m_equalityComparer);
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="DismissedSetupUpdateRecord{T}"/> class.
        /// Obtains the dismissals from a stored file.
        /// </summary>
        /// <param name="equalityComparer">The equality comparer.</param>
        /// <param name="creator">The factory creator.</param>
        /// <param name="filePath">The dismissed updates cache file path.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="equalityComparer"/> is <c>null</c>
        /// or
        /// <paramref name="creator"/> is <c>null</c>
        /// or 
        /// <paramref name="filePath"/> is <c>null</c>
        /// </exception>
        public DismissedSetupUpdateRecord(IEqualityComparer<T> equalityComparer, Func<BinaryReader, T> creator, string filePath) : this( equalityComparer, creator)
        {
            // Empty is rejected too; a path that does not exist only logs and leaves the record
            // empty.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            Load(filePath);
        }
               
        /// <summary>
        /// Loads the cached updates from a stored location.
        /// </summary>
        /// <param name="filePath">The updates file path.</param>
        private bool Load(string filePath)
        {
            // Nothing ever sets this to true, and the constructor discards the result.
            bool result = false;

            if (File.Exists(filePath))
            {
                Log.Add(Severity.Debug, s_logSource, "Loading '{0}'", filePath);

                try
                {
                    // The file layout is version, ignored flag, then when not ignored a count
                    // followed by that many keys, matching Save.
                    using (var fs = File.OpenRead(filePath))
                    {
                        using (var reader = new BinaryReader(fs))
                        {
                            var version = reader.ReadInt32();
                            // A newer version than this code writes is skipped whole, leaving the
                            // record empty and not ignored.
                            if( version <= s_currentVersion)
                            {
                                m_isIgnored = reader.ReadBoolean();
                                // An ignored file has no count or keys after the flag.
                                if (!m_isIgnored)
                                {
                                    var count = reader.ReadInt32();
                                    // A zero or negative count loads no keys.
                                    if (count > 0)
                                    {
                                        for (var i = 0; i < count; i++)
                                        {
                                            // The creator must read exactly one key so the next
                                            // one starts at the right position.
                                            var key = m_creator(reader);
                                            // Duplicate keys under the comparer collapse into one
                                            // entry.
                                            m_dismissed.Add(key);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    //Don't catch all as otherwise we hide the real exception
                    //I don't like this, but there are not much alternatives
                    Log.Add(Severity.Error, s_logSource, "IOException loading: " + ex.Message);
                }
            }
            else
                Log.Add(Severity.Debug, s_logSource, "'{0}' not found", filePath);

            // Always false.
            return result;
        }

        /// <summary>
        /// Saves the cache to a stored location.
        /// </summary>
        /// <param name="filePath">The updates file path.</param>
        public void Save(string filePath)
        {
            // Logged before the empty check, so it also appears when the file is deleted rather
            // than written.
            Log.Add(Severity.Debug, s_logSource, "Saving '{0}'", filePath);

            //If we have ignore flag set we need to save the updates.
            if (IsIgnored || m_dismissed.Any())
            {
                try
                {
                    // File.Create truncates any existing file, so a failed write can leave a
                    // partial file.
                    using (var fs = File.Create(filePath))
                    {
                        using (var writer = new BinaryWriter(fs))
                        {
                            //Write the current version
                            writer.Write(s_currentVersion);

                            //Write the dismissed updates.
                            writer.Write(IsIgnored);
                            // The count and keys are written only when not ignored, mirroring the
                            // order Load reads them.
                            if (!IsIgnored)
                            {
                                // The count is written first so Load knows how many keys to read.
                                writer.Write(m_dismissed.Count());
                            
                                foreach (var dismissal in m_dismissed)
                                    dismissal.Serialize(writer);
                            }
                        }
                    }

                    // Only exceptions derived from IOException are caught; others, such as access
                    // denied, propagate.
                    Log.Add(Severity.Debug, s_logSource, "Saved '{0}'", filePath);
                }
                catch (IOException ex)
                {
                    //Don't catch all as otherwise we hide the real exception
                    //I don't like this, but there are not much alternatives
                    Log.Add(Severity.Error, s_logSource, "Failed to save '{0}': {1}", filePath, ex.Message);
                }
            }
            else if( File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Gets a value indicating whether all updates are ignored.
        /// </summary>
        /// <value>
        ///   <c>true</c> if all updates are ignored; otherwise, <c>false</c>.
        /// </value>
        public bool IsIgnored
        {
            get
            {
                return m_isIgnored;
            }
        }

        /// <summary>
        /// Determines whether an update is dismissed for the given setup key.
        /// </summary>
        /// <param name="key">The setup key.</param>
        /// <returns><c>true</c> if an update is dismissed; otherwise, <c>false</c>.</returns>
        public  bool GetIsDismissed(T key)
        {
            // The ignored flag wins over the set, which is empty once ignored.
            return IsIgnored || m_dismissed.Contains(key);
        }

        /// <summary>
        /// Dismisses the specified dismissed.
        /// </summary>
        /// <param name="dismissed">The dismissed collection.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="dismissed"/> is <c>null</c>
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Current instance is marked as ignored.
        /// </exception>
        public void Dismiss(IEnumerable<T> dismissed)
        {
            //Validate arguments.
            if (dismissed == null)
                throw new ArgumentNullException(nameof(dismissed));

            // Dismissing while ignored is refused rather than quietly reviving individual entries.
            if (IsIgnored)
                throw new InvalidOperationException("Unable to dismiss updates when all updates are ignored.");

            // Keys already present under the comparer are not added twice.
            foreach (var key in dismissed)
                m_dismissed.Add(key);
        }

        /// <summary>
        /// Updates the dismissal record against the updates that are currently available.
        /// </summary>
        /// <param name="availableUpdates">The available updates.</param>
        /// <returns><c>true</c> if they are no more dismissed items; otherwise, <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="availableUpdates"/> is <c>null</c>
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Current instance is marked as ignored.
        /// </exception>
        public bool Update(IEnumerable<T> availableUpdates)
        {
            //Validate arguments
            if (availableUpdates == null)
                throw new ArgumentNullException(nameof(availableUpdates));

            // Callers check IsIgnored first; an ignored record has nothing to prune.
            if (IsIgnored)
                throw new InvalidOperationException("Unable to dismiss updates when all updates are ignored.");

            //Remove any dismissals that are no longer available.
            m_dismissed.IntersectWith(availableUpdates);

            // True means nothing dismissed is still available, which the caller uses to delete the
            // record.
            return !m_dismissed.Any();
        }

        /// <summary>
        /// Marks the current instance as ignored.
        /// </summary>
        public void MarkAsIgnored()
        {
            // The set is cleared so Save writes only the flag and GetIsDismissed relies on it
            // alone.
            m_isIgnored = true;
            m_dismissed.Clear();
        }
    }
}

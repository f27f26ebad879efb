using DordaVio.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Represents a collection of metadata update records.
    /// That is a record of updates that the user has dismissed for a set up key.
    /// </summary>
    /// <typeparam name="T">The type of the record keys.</typeparam>
    public abstract class DismissedSetupUpdateRecords<T>
        where T: ISerializableKey
    {
        /// <summary>
        /// The diagnostics log source name.
        /// </summary>
        private const string s_logSource = "DismissedSetupUpdateRecords";

        /// <summary>
        /// Gets all available updates given a setup key.
        /// This method allows sub classes to finalise the update availability algorithm.
        /// </summary>
        /// <param name="setupKey">The setup key.</param>
        /// <returns>A collection of available updates.</returns>
        protected abstract IEnumerable<T> GetAvailableUpdates(T setupKey);

        //The current record dictionary
        private readonly Dictionary<string, DismissedSetupUpdateRecord<T>> m_dismissedUpdates = new Dictionary<string, DismissedSetupUpdateRecord<T>>();

        //The root cache folder
        private readonly string m_cacheRootFolder;

        //The dismissed updates file extension
        private readonly string m_dismissedUpdatesFileExtension;

        //The factory creator for the dismissed update record.
        private readonly Func<BinaryReader, T> m_creator;

        //The equality comparer for the dismissed updates.
        private readonly IEqualityComparer<T> m_equalityComparer;

        /// <summary>
        /// Initialises a new instance of the <see cref="DismissedSetupUpdateRecords{T}"/> class.
        /// </summary>
        /// <param name="rootCacheFolder">The root cache folder path.</param>
        /// <param name="fileExtension">The dismissed updates file extension.</param>
        /// <param name="equalityComparer">The equality comparer for the dismissed updates..</param>
        /// <param name="creator">The factory creator for the dismissed update record.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="rootCacheFolder"/> is <c>null</c>
        /// or
        /// <paramref name="fileExtension"/> is <c>null</c>
        /// or
        /// <paramref name="equalityComparer"/> is <c>null</c>
        /// or
        /// <paramref name="creator"/> is <c>null</c>
        /// </exception>
        protected DismissedSetupUpdateRecords(string rootCacheFolder, string fileExtension, IEqualityComparer<T> equalityComparer, Func<BinaryReader, T> creator)
        {
            // Rejects empty as well as null, so an empty folder path never reaches the directory
            // calls below.
            if (string.IsNullOrEmpty(rootCacheFolder))
                throw new ArgumentNullException(nameof(rootCacheFolder));

            // An empty extension is rejected too, since the search pattern and cache file names
            // are both built from it.
            if (string.IsNullOrEmpty(fileExtension))
                throw new ArgumentNullException(nameof(fileExtension));

            if (equalityComparer == null)
                throw new ArgumentNullException(nameof(equalityComparer));

            if (creator == null)
                throw new ArgumentNullException(nameof(creator));
           
            // Fields are assigned before the cache is read because ReadCacheFiles uses the
            // extension, comparer and creator through these fields.
            m_cacheRootFolder = rootCacheFolder;
            m_dismissedUpdatesFileExtension = fileExtension;
            m_equalityComparer = equalityComparer;
            m_creator = creator;

            //Initialise the cache
            if (Directory.Exists(m_cacheRootFolder))
                ReadCacheFiles();
            else
                Directory.CreateDirectory(m_cacheRootFolder);
        }

        /// <summary>
        /// Gets the files in a folder.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="fileExtension">The search file extension.</param>
        /// <returns>A collection of file paths.</returns>
        private static IEnumerable<string> GetDirectoryFiles(string folderPath, string fileExtension)
        {
            // Stays null when any of the expected file system exceptions is caught, so the caller
            // receives an empty sequence rather than null.
            IEnumerable<string> filesInFolder = null;
            try
            {
                //Search for model update files in the root folder
                filesInFolder = Directory.GetFiles( folderPath, string.Format(CultureInfo.InvariantCulture, "*.{0}", fileExtension), SearchOption.TopDirectoryOnly);
            }
            catch (PathTooLongException ex)
            {
                //The specifiec path, file name, or both exceeded the system defined maximum length.
                Log.Add(s_logSource, ex);
            }
            catch (SecurityException ex)
            {
                //The caller does not have the necessary permission.
                Log.Add(s_logSource, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                //The caller does not have the required permission.
                Log.Add(s_logSource, ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                //The specified path is invalid ( for example, it is on an unmapped drive ).
                Log.Add(s_logSource, ex);
            }
            catch (IOException ex)
            {
                //The path is a file name
                // -or-
                //A network error has occurred.
                Log.Add(s_logSource, ex);
            }
            catch (ArgumentException ex)
            {
                // path is a zero-length string (""), contains only white space, or contains one or more 
                // invalid characters as defined by GetInvalidPathChars, or searchPattern does not contain a valid pattern.
                Log.Add(s_logSource, ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown.
                Log.Add(s_logSource, ex);
                // Only exceptions outside the listed types escape; the expected file system
                // failures are logged and swallowed.
                throw;
            }

            // An unreadable or missing folder gives an empty sequence, so callers can enumerate
            // without checking for null.
            return filesInFolder ?? Enumerable.Empty<string>();
        }

        //Get the cache file path from a setup name.
        private string GetCacheFilePathFromName(string setupName)
        {
            // The setup name becomes the file name, so two setup paths with the same file name in
            // different folders share one cache file. For example "A\Rig.setup" and "B\Rig.setup"
            // both map to "Rig.<extension>".
            return Path.Combine(m_cacheRootFolder, string.Format(CultureInfo.InvariantCulture, "{0}.{1}", setupName, m_dismissedUpdatesFileExtension));
        }

        /// <summary>
        /// Deletes all metadata cache files.
        /// </summary>
        /// <param name="cacheRootFolder">The cache root folder.</param>
        /// <param name="fileExtension">The search file extension.</param>
        public static void DeleteCacheFiles(string cacheRootFolder, string fileExtension)
        {
            // Failure to list the folder yields no files, so nothing is deleted; a File.Delete
            // failure on a listed file is not caught here.
            var files = GetDirectoryFiles(cacheRootFolder, fileExtension);

            foreach (var file in files)
                File.Delete(file);
        }

        /// <summary>
        /// Reads the cache records.
        /// </summary>
        private void ReadCacheFiles()
        {
            // Each file name without extension becomes the dictionary key, matching the names
            // GetCacheFilePathFromName builds.
            var files = GetDirectoryFiles(m_cacheRootFolder, m_dismissedUpdatesFileExtension);

            // Dictionary.Add throws on a duplicate key; names come from distinct file names in one
            // folder with one extension, so duplicates do not arise from this listing.
            foreach (var file in files)
                m_dismissedUpdates.Add(Path.GetFileNameWithoutExtension(file), new DismissedSetupUpdateRecord<T>(m_equalityComparer, m_creator,  file));
        }
        
        /// <summary>
        /// Copies the records from source setup name to the target setup name.
        /// Conveninence method for when a source setup is copied.
        /// </summary>
       	/// <param name="sourceSetupName">The source setup name.</param>
        /// <param name="targetSetupName">The target setup name.</param>
        public void CopyRecords(string sourceSetupName, string targetSetupName)
        {
            // A setup with no record in memory has nothing to copy, so no file is written for the
            // target.
            if (m_dismissedUpdates.TryGetValue(sourceSetupName, out DismissedSetupUpdateRecord<T> record))
            {
                var source = GetCacheFilePathFromName(sourceSetupName);
                // The file is checked as well because a record can exist in memory without having
                // been saved yet.
                if (File.Exists(source))
                {
                    // File.Copy without overwrite throws if the target file already exists, before
                    // the dictionary is updated.
                    var target = GetCacheFilePathFromName(targetSetupName);
                    File.Copy(source, target);
                    // The target gets its own record read from the copied file, so a later change
                    // through either name leaves the other untouched.
                    m_dismissedUpdates[targetSetupName] = new DismissedSetupUpdateRecord<T>(m_equalityComparer, m_creator, target);
                }
            }
        }

        /// <summary>
        /// Moves the records from source setup name to the target setup name.
        /// Conveninence method for when a source setup is renamed.
        /// </summary>
        /// <param name="sourceSetupName">The source setup name.</param>
        /// <param name="targetSetupName">The target setup name.</param>
        public void MoveRecords(string sourceSetupName, string targetSetupName)
        {
            // Does nothing when the source has no record, which leaves any existing target record
            // untouched.
            if (m_dismissedUpdates.TryGetValue(sourceSetupName, out DismissedSetupUpdateRecord<T> record))
            {
                var source = GetCacheFilePathFromName(sourceSetupName);
                if (File.Exists(source))
                {
                    // The target entry is set before the source is removed so the record is never
                    // absent from the dictionary mid-move.
                    m_dismissedUpdates[targetSetupName] = record;
                    m_dismissedUpdates.Remove(sourceSetupName);
                    // File.Move throws if the target file already exists; the dictionary has been
                    // changed by then.
                    File.Move(source, GetCacheFilePathFromName(targetSetupName));
                }
            }
        }

        /// <summary>
        /// Deletes the updates record for a setup name.
        /// Conveninence method for when a source setup is removed.
        /// </summary>
        /// <param name="setupName">Name of the setup.</param>
        public void DeleteRecords(string setupName)
        {
            // Removing a missing key is a no-op, so this is safe to call for setups that never had
            // a record.
            m_dismissedUpdates.Remove(setupName);

            var fileToRemove = GetCacheFilePathFromName(setupName);

            if (File.Exists(fileToRemove))
                File.Delete(fileToRemove);
        }

        /// <summary>
        /// Updates the dismissed records after the user has authorised update(s).
        /// This ensures that only updates that have failed to be applied or the user has not authorised are recorderd.
        /// </summary>
        /// <param name="setupName">The setup name.</param>
        /// <param name="key">The current setup key.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupName"/> is <c>null</c>
        /// or
        /// <paramref name="key"/> is <c>null</c>
        /// </exception>
        public void UpdateRecords(string setupName, T key)
        {
            //Validate arguments.
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));

            // Checked separately from setupName because T may be a reference type passed as null.
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            // A setup with no record needs no pruning.
            if (m_dismissedUpdates.TryGetValue(setupName, out DismissedSetupUpdateRecord<T> dismissedUpdates))
            {
                // Ignored records are skipped because Update throws on them; when no dismissed
                // updates remain available the whole record and its file are dropped.
                if(!dismissedUpdates.IsIgnored && dismissedUpdates.Update(GetAvailableUpdates(key)))
                    DeleteRecords(setupName);    
            }
        }

        /// <summary>
        /// Gets the dismissed updates record for a setup name.
        /// </summary>
        /// <param name="setupName">The setup name.</param>
        /// <returns>An instance of <see cref="DismissedSetupUpdateRecord{T}"/>.</returns>
        private DismissedSetupUpdateRecord<T> GetDismissedRecord(string setupName)
        {
            // Creates the record in memory only; it reaches disk when the caller saves it.
            if (!m_dismissedUpdates.TryGetValue(setupName, out DismissedSetupUpdateRecord<T> dismissedUpdates))
            {
                //Record doesn't exist add a new one.
                dismissedUpdates = new DismissedSetupUpdateRecord<T>(m_equalityComparer, m_creator);
                // The new record is stored before any save, so it is visible to IsUpdateDismissed
                // even if saving later fails.
                m_dismissedUpdates[setupName] = dismissedUpdates;
            }

            // Always non-null.
            return dismissedUpdates;
        }

        /// <summary>
        /// Marks all updates as ignored for a setup.
        /// </summary>
        /// <param name="setupName">The setup name.</param>
        public void IgnoreAllUpdates(string setupName)
        {
            // Validate arguments
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));

            // Creates the record if missing, so a setup can be ignored without ever having
            // dismissed anything.
            var dismissedUpdates = GetDismissedRecord(setupName);
            // Marking as ignored clears the individual dismissals, so only the flag is saved.
            dismissedUpdates.MarkAsIgnored();
            // Save writes the file because the ignored flag forces a write even with no
            // dismissals.
            dismissedUpdates.Save(GetCacheFilePathFromName(setupName));
        }

        /// <summary>
        /// Dismisses updates for a setup.
        /// </summary>
        /// <param name="setupName">Name of the setup.</param>
        /// <param name="key">The setup key.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="setupName"/> is <c>null</c>
        /// or
        /// <paramref name="key"/> is <c>null</c>
        /// </exception>
        public void DismissUpdates(string setupName, T key)
        {            
            // Validate arguments
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));

            // Validated here because GetAvailableUpdates is handed the key without its own check.
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            // An empty record is created when none exists; if no updates are available, Save then
            // deletes any file rather than writing one.
            var dismissedUpdates = GetDismissedRecord(setupName);

            //If marked as all ignored don't need to dismiss any.
            if (!dismissedUpdates.IsIgnored)
            {
                //Grab the current updates
                var availableUpdates = GetAvailableUpdates(key);

                //Dismiss the updates
                dismissedUpdates.Dismiss(availableUpdates);

                //Save the record.
                dismissedUpdates.Save(GetCacheFilePathFromName(setupName));
            }
        }
        
        /// <summary>
        /// Determines whether an update is dismissed for a given setup key.
        /// </summary>
        /// <param name="setupName">The setup name.</param>
        /// <param name="key">The setup key.</param>
        /// <returns><c>true</c> if a update is dismissed; otherwise, <c>false</c>.</returns>
        public bool IsUpdateDismissed(string setupName, T key)
        {
            // A missing setup reports not dismissed; an ignored setup reports every key as
            // dismissed.
            return m_dismissedUpdates.TryGetValue(setupName, out DismissedSetupUpdateRecord<T> dismissals) && dismissals.GetIsDismissed(key);    
        } 
    }
}

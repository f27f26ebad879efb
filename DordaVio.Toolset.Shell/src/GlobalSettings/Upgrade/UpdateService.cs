/*
 * Base for update services: it tracks last check time, progress and last error with change
 * notifications, lazily reads the running application's version and beta flag, and unpacks
 * downloaded packages. Derived services call ExtractFile to get a file with a required extension,
 * and optionally a release-note PDF, from a downloaded zip, or call ExtractReleaseNoteFile to get
 * only the release note; the note path can then go to OpenReleaseNoteFile. Both extractors pass
 * every archive entry through GetEntryDestinationFile, which throws InvalidDataException for
 * entries that resolve outside the destination directory. That exception is caught alongside I/O
 * and access errors and turned into errorMessage with a false result.
 */
namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Web;
    using System.Windows.Threading;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    ///    UpdateService
    /// </summary>
    public abstract class UpdateService : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        ///    s_toolsetBase
        /// </summary>
        protected const string s_toolsetBase = "downloads/Updates/Toolset/";

        /// <summary>
        ///    m_source
        /// </summary>
        private readonly string m_source;

        /// <summary>
        ///    m_lastCheckTime
        /// </summary>
        private DateTime m_lastCheckTime;

        /// <summary>
        ///    m_progress
        /// </summary>
        private int m_progress;

        /// <summary>
        ///    m_lastError
        /// </summary>
        private string m_lastError;

        /// <summary>
        ///    s_currentApplicationVersion
        /// </summary>
        private static Version s_currentApplicationVersion;

        /// <summary>
        ///    s_currentApplicationIsBeta
        /// </summary>
        private static bool s_currentApplicationIsBeta;

        /// <summary>
        ///    s_downloadDirectory
        /// </summary>
        public static string DownloadDirectory { get; }
            = Path.Combine(Folders.GetFolderPath(Folders.SpecialFolder.MyDocuments), "Downloads");

        /// <summary>
        ///    s_lastCheckTimePropertyChangedEventArgs
        /// </summary>
        private static readonly PropertyChangedEventArgs s_lastCheckTimePropertyChangedEventArgs =
            new PropertyChangedEventArgs("LastCheckTime");

        /// <summary>
        ///    s_progressPercentageChangedEventArgs
        /// </summary>
        private static readonly PropertyChangedEventArgs s_progressPercentageChangedEventArgs =
            new PropertyChangedEventArgs("Progress");

        /// <summary>
        ///    s_releaseNote
        /// </summary>
        private const string s_releaseNote = "Release Note";

        /// <summary>
        ///    s_pdfFileExtension
        /// </summary>
        private const string s_pdfFileExtension = ".pdf";

        /// <summary>
        ///    s_openVerb
        /// </summary>
        private const string s_openVerb = "Open";

        /// <summary>
        ///    s_allowBeta
        /// </summary>
        private static readonly bool s_allowBeta = CurrentApplicationIsBeta || QualefenDomain.IsOnQualefenDomain;

        /// <summary>
        ///    UpdateService
        /// </summary>
        /// <param name="source"></param>
        protected UpdateService(
            string source)
        {
            // The source string is used only to tag the log entries written during extraction; it
            // is not validated.
            m_source = source;
        }

        /// <summary>
        ///    Dispose
        /// </summary>
        /// <param name="disposing"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity")]
        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        ///    LastCheckTime
        /// </summary>
        public DateTime LastCheckTime
        {
            get => m_lastCheckTime;
            protected set
            {
                // Only a changed value raises PropertyChanged, and it reuses the cached
                // LastCheckTime event args instead of allocating new ones per change.
                if (value != m_lastCheckTime)
                {
                    m_lastCheckTime = value;
                    OnPropertyChanged(s_lastCheckTimePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        ///    CurrentApplicationVersion
        /// </summary>
        public static Version CurrentApplicationVersion
        {
            get
            {
                // Both static getters share this null test, so whichever is read first fills the
                // version and the beta flag in one GetAppVersion call; the initializer of
                // s_allowBeta reads CurrentApplicationIsBeta, so this can already run during type
                // initialization.
                if (s_currentApplicationVersion == null)
                {
                    VersionInfoHelper.GetAppVersion(out s_currentApplicationVersion, out s_currentApplicationIsBeta);
                }

                return s_currentApplicationVersion;
            }
        }

        /// <summary>
        ///    CurrentApplicationIsBeta
        /// </summary>
        public static bool CurrentApplicationIsBeta
        {
            get
            {
                // Same lazy fill as CurrentApplicationVersion; if GetAppVersion leaves the version
                // null, the lookup is repeated on every read.
                if (s_currentApplicationVersion == null)
                {
                    VersionInfoHelper.GetAppVersion(out s_currentApplicationVersion, out s_currentApplicationIsBeta);
                }

                return s_currentApplicationIsBeta;
            }
        }

        /// <summary>
        ///    AllowBeta
        /// </summary>
        internal static bool AllowBeta => s_allowBeta;

        /// <summary>
        ///    Progress
        /// </summary>
        public int Progress
        {
            get => m_progress;
            protected set
            {
                // Same change-only rule as LastCheckTime, with a cached event args instance named
                // for the Progress property.
                if (value != m_progress)
                {
                    m_progress = value;
                    OnPropertyChanged(s_progressPercentageChangedEventArgs);
                }
            }
        }

        /// <summary>
        ///    LastError
        /// </summary>
        public string LastError
        {
            get => m_lastError;
            protected set
            {
                // Strings compare by value here, so setting the same message text again raises
                // nothing, while switching between null and an empty string does notify.
                if (value != m_lastError)
                {
                    m_lastError = value;
                    OnPropertyChanged("LastError");
                }
            }
        }

        /// <summary>
        ///    ExtractFile
        /// </summary>
        /// <param name="downloadedFilePath"></param>
        /// <param name="destinationDirectory"></param>
        /// <param name="overwrite"></param>
        /// <param name="requiredExtension"></param>
        /// <param name="findReleaseNote"></param>
        /// <param name="extractedFilePath"></param>
        /// <param name="releaseNotePath"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Reliability", "Ra9996:Catch anonymous exception type")]
        protected bool ExtractFile(
            string downloadedFilePath,
            string destinationDirectory,
            bool overwrite,
            string requiredExtension,
            bool findReleaseNote,
            out string extractedFilePath,
            out string releaseNotePath,
            out string errorMessage)
        {
            // Out values start null, and success turns true only on the two paths that end with a
            // known extractedFilePath, so a caught exception returns false even if an earlier
            // entry already set extractedFilePath.
            bool success = false;
            extractedFilePath = null;
            releaseNotePath = null;
            errorMessage = null;
            string fileName = Path.GetFileName(downloadedFilePath);
            try
            {
                // Existence is captured before the directory is created, so the overwrite test
                // below still knows whether the folder was there before this call.
                bool targetDirectoryAlreadyExists = Directory.Exists(destinationDirectory);
                if (!targetDirectoryAlreadyExists)
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                // A download that already has the required extension, compared case-insensitively,
                // skips unzipping; any other download is opened as a zip archive.
                if (!Path.GetExtension(downloadedFilePath)
                    .Equals(requiredExtension, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Add(Severity.Verbose, m_source, "Extracting {0}...", fileName);

                    // Unpacking into a directory that existed before the call requires overwrite;
                    // with overwrite false and an existing folder nothing is unpacked and the
                    // error branch below runs.
                    if (overwrite || !targetDirectoryAlreadyExists)
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(downloadedFilePath))
                        {
                            bool foundReleaseNote = false;
                            bool tooManyReleaseNotes = false;
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Resolves the entry under destinationDirectory and throws
                                // InvalidDataException if it would land outside it, which ends the
                                // whole extraction.
                                string destinationFile = GetEntryDestinationFile(destinationDirectory, entry);

                                // Zip file explorer from windows is adding additional directories
                                // (Perhaps some of these should not be created, though some thought will be required
                                // to sti out which directories go where and which branches do not recurse down
                                // to regular files
                                string destinationPath = Path.GetDirectoryName(destinationFile);
                                if (!Directory.Exists(destinationPath))
                                {
                                    Directory.CreateDirectory(destinationPath);
                                }

                                string destinationFileName = Path.GetFileName(destinationFile);
                                // Entries whose name ends in a separator are directory entries
                                // with an empty file name; only their folder is created above and
                                // nothing is extracted for them.
                                if (!string.IsNullOrEmpty(destinationFileName))
                                {
                                    // Every file entry is written, replacing existing files, even
                                    // when it is neither the wanted file nor a release note.
                                    entry.ExtractToFile(destinationFile, true);
                                    // Here the extension must match exactly, including case; only
                                    // the first match in archive order is kept, so an archive
                                    // holding a.bin and then b.bin yields a.bin for ".bin".
                                    if (Path.GetExtension(destinationFileName) == requiredExtension)
                                    {
                                        if (string.IsNullOrEmpty(extractedFilePath))
                                        {
                                            extractedFilePath = destinationFile;
                                        }
                                    }
                                    else if (findReleaseNote && destinationFileName.Contains(s_releaseNote)
                                        && Path.GetExtension(destinationFileName) == s_pdfFileExtension)
                                    {
                                        // A file name containing "Release Note" with a .pdf
                                        // extension counts as a release note; the first one is
                                        // remembered and any further one marks the result as
                                        // ambiguous.
                                        if (!foundReleaseNote)
                                        {
                                            releaseNotePath = destinationFile;
                                            foundReleaseNote = true;
                                        }
                                        else
                                        {
                                            tooManyReleaseNotes = true;
                                        }
                                    }
                                }
                            }

                            // With two or more release notes none is reported, but success still
                            // depends only on the required file being found.
                            if (tooManyReleaseNotes)
                            {
                                releaseNotePath = null;
                            }
                        }

                        // Example: an archive holding fw.bin and docs/Release Note.pdf, asked for
                        // ".bin" with findReleaseNote true, gives extractedFilePath =
                        // destination/fw.bin, releaseNotePath = destination/docs/Release Note.pdf
                        // and success true.
                        if (!string.IsNullOrEmpty(extractedFilePath))
                        {
                            Log.Add(
                                Severity.Verbose,
                                m_source,
                                "{0} extracted, expected {1} content found",
                                fileName,
                                requiredExtension);
                            success = true;
                        }
                        else
                        {
                            // The archive was unpacked but held no entry with the required
                            // extension; the files already written stay on disk.
                            errorMessage = string.Format(
                                CultureInfo.CurrentCulture,
                                UpgradeResources.XExtractedButDidNotContainExpectedYFile,
                                fileName,
                                requiredExtension);
                            Log.Add(Severity.Error, m_source, errorMessage);
                        }
                    }
                    else
                    {
                        errorMessage = string.Format(
                            CultureInfo.CurrentCulture,
                            UpgradeResources.FailedToExtractXTargetDirectoryYAlreadyExists,
                            fileName,
                            destinationDirectory);
                        Log.Add(Severity.Error, m_source, errorMessage);
                    }
                }
                else
                {
                    Log.Add(
                        Severity.Verbose,
                        m_source,
                        "{0} is already a {1} file and does not need extracting",
                        fileName,
                        requiredExtension);

                    // The directories are compared as plain strings, so a copy is made whenever
                    // their written forms differ; when they match, the download itself is returned
                    // as the extracted file.
                    if (destinationDirectory != Path.GetDirectoryName(downloadedFilePath))
                    {
                        extractedFilePath = Path.Combine(destinationDirectory, fileName);
                        // The copy replaces any existing file of the same name in the destination
                        // directory.
                        File.Copy(downloadedFilePath, extractedFilePath, true);
                    }
                    else
                    {
                        extractedFilePath = downloadedFilePath;
                    }

                    success = true;
                }
            }
            catch (IOException e)
            {
                // Each of the three handled exception types produces the same formatted message
                // from the exception text; any other exception type propagates to the caller.
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }
            catch (UnauthorizedAccessException e)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }
            catch (InvalidDataException e)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }

            return success;
        }

        /// <summary>
        ///    ExtractReleaseNoteFile
        /// </summary>
        /// <param name="downloadedFilePath"></param>
        /// <param name="destinationDirectory"></param>
        /// <param name="overwrite"></param>
        /// <param name="releaseNotePath"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Reliability", "Ra9996:Catch anonymous exception type")]
        protected bool ExtractReleaseNoteFile(
            string downloadedFilePath,
            string destinationDirectory,
            bool overwrite,
            out string releaseNotePath,
            out string errorMessage)
        {
            // Unlike ExtractFile, this always treats the download as a zip and succeeds only when
            // exactly one release-note PDF is found; all other file entries are still extracted.
            bool success = false;
            releaseNotePath = null;
            errorMessage = null;
            string fileName = Path.GetFileName(downloadedFilePath);
            try
            {
                bool targetDirectoryAlreadyExists = Directory.Exists(destinationDirectory);
                if (!targetDirectoryAlreadyExists)
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                Log.Add(Severity.Verbose, m_source, "Extracting {0}...", fileName);

                // Same rule as in ExtractFile: a destination that existed before the call is
                // written to only when overwrite is true.
                if (overwrite || !targetDirectoryAlreadyExists)
                {
                    using (ZipArchive archive = ZipFile.OpenRead(downloadedFilePath))
                    {
                        bool foundReleaseNote = false;
                        bool tooManyReleaseNotes = false;
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string destinationFile = GetEntryDestinationFile(destinationDirectory, entry);

                            // Zip file explorer from windows is adding additional directories
                            // (Perhaps some of these should not be created, though some thought will be required
                            // to sti out which directories go where and which branches do not recurse down
                            // to regular files
                            string destinationPath = Path.GetDirectoryName(destinationFile);
                            if (!Directory.Exists(destinationPath))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }

                            string destinationFileName = Path.GetFileName(destinationFile);
                            if (!string.IsNullOrEmpty(destinationFileName))
                            {
                                entry.ExtractToFile(destinationFile, true);
                                // There is no findReleaseNote flag here; every file entry is
                                // tested against the "Release Note" name and the .pdf extension.
                                if
                                (
                                    destinationFileName.Contains(s_releaseNote) &&
                                    Path.GetExtension(destinationFileName) == s_pdfFileExtension
                                )
                                {
                                    if (!foundReleaseNote)
                                    {
                                        releaseNotePath = destinationFile;
                                        foundReleaseNote = true;
                                    }
                                    else
                                    {
                                        tooManyReleaseNotes = true;
                                    }
                                }
                            }
                        }

                        if (tooManyReleaseNotes)
                        {
                            releaseNotePath = null;
                        }
                    }

                    // Zero release notes and several release notes both leave releaseNotePath
                    // null; this outcome is logged at Verbose severity rather than Error, while
                    // the method still returns false with errorMessage set.
                    if (!string.IsNullOrEmpty(releaseNotePath))
                    {
                        Log.Add(Severity.Verbose, m_source, "{0} extracted, release note found", fileName);
                        success = true;
                    }
                    else
                    {
                        errorMessage = string.Format(
                            CultureInfo.CurrentCulture,
                            "{0} extracted, multiple or no release notes found",
                            fileName);
                        Log.Add(Severity.Verbose, m_source, errorMessage);
                    }
                }
                else
                {
                    errorMessage = string.Format(
                        CultureInfo.CurrentCulture,
                        UpgradeResources.FailedToExtractXTargetDirectoryYAlreadyExists,
                        fileName,
                        destinationDirectory);
                    Log.Add(Severity.Error, m_source, errorMessage);
                }
            }
            catch (IOException e)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }
            catch (UnauthorizedAccessException e)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }
            catch (InvalidDataException e)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToExtractXY,
                    fileName,
                    e.Message);
                Log.Add(Severity.Error, m_source, errorMessage);
            }

            return success;
        }

        /// <summary>
        ///    GetEntryDestinationFile
        /// </summary>
        /// <param name="destinationDirectory"></param>
        /// <param name="entry"></param>
        /// <returns></returns>
        private static string GetEntryDestinationFile(string destinationDirectory, ZipArchiveEntry entry)
        {
            // The returned path is the combined one, not the normalised one; normalisation is used
            // only for the containment check below.
            string destinationFile = Path.Combine(destinationDirectory, entry.FullName);
            string basePath = Path.GetFullPath(destinationDirectory);
            // A trailing separator makes the prefix test match whole folder names: with
            // destination C:\Out, an entry resolving to C:\Outside\x fails the check instead of
            // passing as a prefix match, and an entry such as ..\x resolves above C:\Out and also
            // fails.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullDestinationFile = Path.GetFullPath(destinationFile);
            // The prefix test ignores case; a failure throws InvalidDataException, which both
            // extractors catch and report as an extraction error.
            if (!fullDestinationFile.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Archive entry {0} is outside the destination directory",
                    entry.FullName));
            }

            return destinationFile;
        }

        /// <summary>
        ///    OpenReleaseNoteFile
        /// </summary>
        /// <param name="releaseNotePath"></param>
        protected void OpenReleaseNoteFile(string releaseNotePath)
        {
            // A null or empty path, such as the one left after an ambiguous release-note search,
            // does nothing.
            if (!string.IsNullOrEmpty(releaseNotePath))
            {
                ProcessStartInfo psi = new ProcessStartInfo(releaseNotePath)
                {
                    Verb = s_openVerb,
                    UseShellExecute = true
                };

                // Verbs lists the actions registered for the file's type; if there is no "Open"
                // verb, nothing is started and no error is reported.
                if (psi.Verbs.Contains(psi.Verb, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (Process process = new Process { StartInfo = psi })
                        {
                            // Disposing the Process object releases only the handle, not the
                            // started viewer; the listed exceptions from starting are swallowed so
                            // a failed open never reaches the caller.
                            process.Start();
                        }
                    }
                    catch (IOException)
                    {
                        // Not a major error, processing stops here
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Not a major error, processing stops here
                    }
                    catch (InvalidOperationException)
                    {
                        // Not a major error, processing stops here
                    }
                    catch (Win32Exception)
                    {
                        // Not a major error, processing stops here
                    }
                }
            }
        }
    }
}

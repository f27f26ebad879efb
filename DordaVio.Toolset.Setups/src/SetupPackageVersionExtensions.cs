/*
 * Keeps copies of setup files in a history tree under the application's sub-store, laid out as
 * setup name, then manufacturer version, then version, with one setup file in each version folder.
 * SaveVersion writes into that tree, and the other methods find or address entries by the same
 * path scheme, built from GetSetupFolder and WithExtension. GetStoredSetupVersions finds stored
 * files by searching recursively for the metadata package extension, and AnyVersionHistory uses it
 * to decide whether a setup still has history. The Try methods catch argument, IO and access
 * errors and return false instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides core operations for manipulating the version history.
    /// </summary>
    public static class SetupPackageVersionExtensions
    {
        private const string s_setupHistoryFolder = "Setup History";

        /// <summary>
        /// The name of the folder containing setup history.
        /// </summary>
        public static string HistoryFolderName { get; } = "Setup History";

        /// <summary>
        /// The path of the setup history folder.
        /// </summary>
        public static string HistoryFolderPath { get; } = ApplicationDetails.GetSubStore(HistoryFolderName);

        #region Version history operations

        internal static void SaveVersion(string setupFilePath, int manufacturerVersion, int version)
        {
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));
            // For a setup file named Rig with manufacturer version 3 and version 12, the copy goes
            // to <history>/Rig/3/12/. The folder name comes from the setup file name without its
            // extension.
            var folderPath = Path.Combine(GetSetupFolder(Path.GetFileNameWithoutExtension(setupFilePath)), manufacturerVersion.ToString(), version.ToString());
            Directory.CreateDirectory(folderPath);
            var destinationPath = Path.Combine(folderPath, Path.GetFileName(setupFilePath));
            // The copy overwrites any earlier copy saved for the same manufacturer version and
            // version.
            File.Copy(setupFilePath, destinationPath, true);
        }

        internal static void Rename(string setupName, string newSetupName)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            if (string.IsNullOrEmpty(newSetupName))
                throw new ArgumentNullException(nameof(newSetupName));

            var operationPerformed = false;
            // Each stored copy is renamed inside its own version folder before the setup folder is
            // moved. The files must be found under the old name first, because
            // GetStoredSetupVersions searches the folder named after the setup.
            foreach (var path in GetStoredSetupVersions(setupName))
            {
                var newPath = Path.Combine(Path.GetDirectoryName(path), WithExtension(newSetupName));
                File.Move(path, newPath);
                operationPerformed = true;
            }
            // If no stored file was found, the folder is not moved, even if an empty one exists
            // under the old name.
            if (operationPerformed)
                Directory.Move(GetSetupFolder(setupName), GetSetupFolder(newSetupName));
        }

        internal static void DeleteVersionHistory(string setupName)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            // A setup folder that holds no file with the metadata extension is not deleted.
            if (AnyVersionHistory(setupName))
                Directory.Delete(GetSetupFolder(setupName), true);
        }

        /// <summary>
        /// Takes a file path rather than a setup name, and strips the extension to find the history
        /// folder.
        /// </summary>
        internal static bool TryDeleteVersionHistory(string setupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));
            var setupName = Path.GetFileNameWithoutExtension(setupFilePath);
            var result = false;
            try
            {
                DeleteVersionHistory(setupName);
                result = true;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder counts as success, because there is nothing left to delete.
                result = true;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
            {
            }
            return result;
        }

        internal static void DeleteVersion(string setupName, int manufacturerVersion, int version)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));

            var setupFolder = GetSetupFolder(setupName);
            var filePath = Path.Combine(setupFolder, manufacturerVersion.ToString(), version.ToString());
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
                // Once no stored file remains anywhere under the setup, the whole setup folder is
                // removed, together with any empty manufacturer folders left in it.
                if (!AnyVersionHistory(setupName))
                    Directory.Delete(setupFolder, true);
            }
        }

        internal static bool AnyVersionHistory(string setupName)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            return GetStoredSetupVersions(setupName).Any();
        }

        internal static void SaveAs(string setupFilePath, string newSetupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
                throw new ArgumentNullException(nameof(setupFilePath));
            if (string.IsNullOrEmpty(newSetupFilePath))
                throw new ArgumentNullException(nameof(newSetupFilePath));

            var setupName = Path.GetFileNameWithoutExtension(setupFilePath);
            if (AnyVersionHistory(setupName))
            {
                var newSetupName = Path.GetFileNameWithoutExtension(newSetupFilePath);
                var setupFolder = GetSetupFolder(setupName);
                foreach (var path in GetStoredSetupVersions(setupName))
                {
                    // The manufacturer and version part of the path is kept. For example,
                    // <history>/Rig/3/12/Rig.ext becomes the relative folder 3/12, which is then
                    // recreated under the new setup name.
                    var relativeFolder = Path.GetDirectoryName(path).Substring(setupFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var newPath = Path.Combine(GetSetupFolder(newSetupName), relativeFolder);
                    Directory.CreateDirectory(newPath);
                    var newPathWithFile = Path.Combine(newPath, WithExtension(newSetupName));
                    // The copy does not overwrite, so it throws if the new setup already has a
                    // file at that manufacturer version and version.
                    File.Copy(path, newPathWithFile);
                }
            }
        }

        internal static bool TryRestore(string setupName, string filePath)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            var result = false;
            try
            {
                if (AnyVersionHistory(setupName))
                {
                    var setupFolderInfo = new DirectoryInfo(GetSetupFolder(setupName));
                    var fileName = WithExtension(setupName);
                    // The natural comparer orders folder names by number, so 10 sorts after 9.
                    // With the order descending, the highest manufacturer version is tried first.
                    // For example, with folders 2 and 10, folder 10 is searched before folder 2,
                    // and inside it version 11 is tried before version 9.
                    foreach (var manufacturerDirectory in setupFolderInfo.GetDirectories().OrderByDescending(x => x.Name, s_comparer))
                    {
                        foreach (var versionDirectory in manufacturerDirectory.GetDirectories().OrderByDescending(x => x.Name, s_comparer))
                        {
                            var file = Path.Combine(versionDirectory.FullName, fileName);
                            if (File.Exists(file))
                            {
                                File.Copy(file, filePath, true);
                                result = true;
                                // The first version folder that holds the file wins. Higher
                                // folders without the file are skipped, not treated as failure.
                                break;
                            }
                        }
                        // Stops the outer loop as well once a copy has been restored.
                        if (result)
                            break;
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
            {
            }
            return result;
        }

        internal static bool TryRestore(string setupName, string filePath, int manufacturerVersion, int version)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            var result = false;
            try
            {
                // Addresses one exact version, with no fallback to other versions. The result is
                // false when that file is absent.
                var file = Path.Combine(Path.Combine(GetSetupFolder(setupName), manufacturerVersion.ToString(), version.ToString()), WithExtension(setupName));
                if (File.Exists(file))
                {
                    File.Copy(file, filePath, true);
                    result = true;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
            {
            }
            return result;
        }

        internal static IEnumerable<string> GetStoredSetupVersions(string setupName)
        {
            if (string.IsNullOrEmpty(setupName))
                throw new ArgumentNullException(nameof(setupName));
            var setupFolder = GetSetupFolder(setupName);
            if (!Directory.Exists(setupFolder))
                return Enumerable.Empty<string>();
            // Returns a lazy enumeration that searches all subfolders. Only files ending in the
            // metadata package extension count as stored versions.
            return Directory.EnumerateFiles(setupFolder, $"*{MetadataPackage.FileExtensionWithPeriod}", SearchOption.AllDirectories);
        }

        internal static bool VersionExists(string setupName, int manufacturerVersion, int version)
        {
            // Unlike the other methods, this one does not check setupName. The check is left to
            // Path.Combine and File.Exists.
            return File.Exists(Path.Combine(GetSetupFolder(setupName), manufacturerVersion.ToString(), version.ToString(), WithExtension(setupName)));
        }

        private static string GetSetupFolder(string setupName)
        {
            // Every history path starts here, so a setup name decides which folder under
            // HistoryFolderPath is read, moved or deleted.
            return Path.Combine(HistoryFolderPath, setupName);
        }

        private static string WithExtension(string setupName)
        {
            return setupName + MetadataPackage.FileExtensionWithPeriod;
        }

        private static readonly NaturalStringComparer s_comparer = NaturalStringComparer.Instance;

        #endregion
    }
}

using System;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Helpers for folders of files kept as a cache.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Deletes the oldest files (by last write time) of a folder until at most
        /// <paramref name="depth"/> of them remain.
        /// </summary>
        /// <param name="directoryPath">The folder.</param>
        /// <param name="searchPattern">Which files count; null for all.</param>
        /// <param name="excludedFileName">A file name never deleted (nor counted); null for none.</param>
        /// <param name="depth">How many files to keep.</param>
        public static void EraseOldestFile(string directoryPath, string searchPattern, string excludedFileName, int depth)
        {
            if (string.IsNullOrEmpty(directoryPath))
                throw new ArgumentNullException(nameof(directoryPath));
            if (depth < 0)
                throw new ArgumentOutOfRangeException(nameof(depth));

            if (!Directory.Exists(directoryPath))
                return;

            var files = new DirectoryInfo(directoryPath).GetFiles(searchPattern ?? "*", SearchOption.TopDirectoryOnly)
                .Where(f => excludedFileName == null || !string.Equals(f.Name, excludedFileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(depth);

            foreach (var file in files)
            {
                IOOperation.PerformWithRetries(() =>
                {
                    file.Delete();
                    return true;
                });
            }
        }
    }
}

namespace DordaVio
{
    using System;
    using System.IO;

    /// <summary>
    /// Helpers for files named by their path.
    /// </summary>
    public static class FileExtensions
    {
        /// <summary>
        /// Deletes the file if it exists, swallowing the errors a file in use or a protected file
        /// gives.
        /// </summary>
        /// <returns><c>true</c> if no file is left at the path.</returns>
        public static bool TryDelete(this string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            try
            {
                File.Delete(filePath);
                return true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return !File.Exists(filePath);
        }

        /// <summary>
        /// Creates a new, empty folder of its own under the user's temporary folder.
        /// </summary>
        /// <param name="folderPath">The path of the folder made; null when none could be made.</param>
        /// <returns><c>true</c> if the folder was made.</returns>
        public static bool TryCreateTempFolder(out string folderPath)
        {
            folderPath = null;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(path);
                folderPath = path;
                return true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return false;
        }

        /// <summary>
        /// Deletes the folder and everything in it if it exists, swallowing the errors a file in use
        /// or a protected file gives.
        /// </summary>
        /// <returns><c>true</c> if no folder is left at the path.</returns>
        public static bool TryDeleteFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
                return false;

            try
            {
                if (Directory.Exists(folderPath))
                    Directory.Delete(folderPath, true);
                return true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return !Directory.Exists(folderPath);
        }
    }
}

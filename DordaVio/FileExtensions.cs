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
    }
}

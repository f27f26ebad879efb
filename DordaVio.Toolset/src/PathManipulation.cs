using System;
using System.IO;
using System.Text.RegularExpressions;


namespace DordaVio.Toolset
{
    /// <summary>
    /// Utility methods for managing and combining file and directory paths.
    /// </summary>
    public static class PathManipulation
    {
        #region Methods

        /// <summary>
        /// Removes all leading and trailing spaces from all levels of the path.
        /// </summary>
        /// <param name="path">String path containing parent directory, sub-directory or filename path components.</param>
        /// <returns>Returns the path with the spaces removed.</returns>
        public static string RemoveAllLeadingAndTrailingSpaces(string path)
        {
            // An empty path is rejected the same way as null, so callers get ArgumentNullException
            // for both.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            path = path.Trim();
            // Strips whitespace and control characters that follow a backslash, so " dir \ sub "
            // becomes "dir\sub" after both passes.
            path = Regex.Replace(path, @"\\[\p{Z}\p{C}]+", @"\");
            // The second pass removes runs that precede a backslash; only backslash separators are
            // handled, not forward slashes.
            path = Regex.Replace(path, @"[\p{Z}\p{C}]+\\", @"\");

            return path;
        }

        /// <summary>
        /// Combine any number of strings into a single path.
        /// </summary>
        /// <param name="paths">String paths containing parent directory, sub-directory or filename path components.</param>
        /// <returns>Returns a string comprised of all directory and file names combined into a 
        /// path string.</returns>
        public static string CombinePaths(params string[] paths)
        {
            // Null or empty input yields an empty string rather than throwing.
            string result = string.Empty;
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    // The first non-empty component starts the result; Path.Combine discards
                    // earlier parts if a later one is rooted, so ("C:\a", "D:\b") gives "D:\b".
                    result = string.IsNullOrEmpty(result) ? path : System.IO.Path.Combine(result,path);
                }
            }
            return result;
        }

        #endregion Methods
    }
}

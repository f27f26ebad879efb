namespace DordaVio.Toolset.Shell
{
    using System;
    using System.IO;
    using DordaVio.Diagnostics;

    /// <summary>
    /// Reads and writes the small binary files the shell keeps its options in: a version number, then the values.
    /// </summary>
    internal static class OptionsFile
    {
        /// <summary>
        /// Reads <paramref name="filePath"/> when it exists: <paramref name="read"/> gets the reader and the file's
        /// version. A missing file is no error; a file that fails to read, or has a version above
        /// <paramref name="currentVersion"/>, is logged and reported as a load error.
        /// </summary>
        /// <returns>Whether the file was read.</returns>
        public static bool TryLoad(string filePath, int currentVersion, string source, Action<BinaryReader, int> read, out bool loadErrors)
        {
            loadErrors = false;
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    int version = reader.ReadInt32();
                    if (version < 1 || version > currentVersion)
                    {
                        Log.Add(Severity.Error, source, "Failed to load '{0}': unknown persistence version {1}", filePath, version);
                        loadErrors = true;
                        return false;
                    }

                    read(reader, version);
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Add(Severity.Error, source, "Failed to load '{0}': {1}", filePath, ex.Message);
                loadErrors = true;
                return false;
            }
        }

        /// <summary>
        /// Writes <paramref name="filePath"/>: the version, then what <paramref name="write"/> writes.
        /// </summary>
        public static void Save(string filePath, int currentVersion, Action<BinaryWriter> write)
        {
            IOOperation.PerformWithRetries(() =>
            {
                using (var writer = new BinaryWriter(File.Create(filePath)))
                {
                    writer.Write(currentVersion);
                    write(writer);
                }

                return true;
            });
        }
    }
}

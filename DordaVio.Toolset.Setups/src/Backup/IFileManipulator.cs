using System;

namespace DordaVio.Toolset.Setups.Backup
{
    /// <summary>
    /// Interface exposing IO operations required for power restoration handling.
    /// Part of the architecture to allow injecting mocks for unit testing.
    /// </summary>
    public interface IFileManipulator
    {
        /// <summary>
        /// File operations behind an interface so tests can replace them.
        /// </summary>
        bool FileExists(string filePath);

        /// <summary>
        /// Try methods report failure through the return value and the log callback instead of
        /// throwing.
        /// </summary>
        bool TryPerformBackup(string sourcePath, string targetPath, Action<string, string> logCallback);

        bool TryPerformRestore(string backupFilePath, string restoredSetupPath, Action<string, string> logCallback);

        void DeleteFile(string filePath, Action<string, string> logCallback);

        bool TryCreateBackupDirectory(string backupDirectory, Action<string> logCallback);
    }
}

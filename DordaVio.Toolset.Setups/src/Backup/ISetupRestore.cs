/*
 * Looks up a setup file's backup, restores it given the names of setups that already exist,
 * reporting the restored path, and removes a backup by file path.
 */
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.Backup
{
    /// <summary>
    /// Provides facilities for setup backup and restore.
    /// </summary>
    public interface ISetupRestore
    {
        bool TryFindBackup(string setupFilePath, out string backupFilePath);

        bool TryRestoreBackup(
            string setupFilePath,
            string backupFilePath,
            IEnumerable<string> existingSetupNames,
            out string restoredSetupPath);

        void RemoveBackup(string filePath);
    }
}

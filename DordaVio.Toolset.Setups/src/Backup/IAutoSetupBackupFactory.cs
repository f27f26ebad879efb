using System.IO;

namespace DordaVio.Toolset.Setups.Backup
{
    /// <summary>
    /// Factory for IAutoSetupBackup objects.
    /// </summary>
    public interface IAutoSetupBackupFactory
    {
        /// <summary>
        /// Creates a new IAutoSetupBackup object, taking a backup of the specified file.
        /// </summary>
        /// <param name="setupFilePath">Path to the setup file to be backed up.</param>
        IAutoSetupBackup Create(string setupFilePath);
    }
}

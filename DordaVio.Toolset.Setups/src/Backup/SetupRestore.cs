namespace DordaVio.Toolset.Setups.Backup
{
    using DordaVio.Diagnostics;
    using DordaVio.Toolset;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Implements the setup restore feature.
    /// </summary>
    public sealed class SetupRestore : ISetupRestore
    {
        /// <summary>
        /// The extension of a backed up setup file.
        /// </summary>
        private const string s_backupExtension = ".backup";

        /// <summary>
        /// The extension of a setup file.
        /// </summary>
        private const string s_toolsetExtension = ".toolset";

        /// <summary>
        /// The source of a logging statement.
        /// </summary>
        private const string s_source = "Setup Restore";

        /// <summary>
        /// The directory containing the setup files.
        /// </summary>
        private readonly string m_setupsDirectory;

        /// <summary>
        /// The directory containing the setups to be backed up.
        /// </summary>
        private readonly string m_backupDirectory;

        /// <summary>
        /// The file manipulator.
        /// </summary>
        private readonly IFileManipulator m_fileManipulator;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupRestore"/> class.
        /// </summary>
        /// <param name="setupsDirectory">The directory containing the setups to be backed up.</param>
        /// <param name="backupDirectory">The directory containing the backed up setups.</param>
        /// <param name="fileManipulator">The file manipulator.</param>
        public SetupRestore(string setupsDirectory, string backupDirectory, IFileManipulator fileManipulator)
        {
            if (string.IsNullOrEmpty(setupsDirectory))
            {
                throw new ArgumentNullException("setupsDirectory");
            }

            if (string.IsNullOrEmpty(backupDirectory))
            {
                throw new ArgumentNullException("backupDirectory");
            }

            if (fileManipulator == null)
            {
                throw new ArgumentNullException("fileManipulator");
            }

            this.m_setupsDirectory = setupsDirectory;
            this.m_backupDirectory = backupDirectory;
            this.m_fileManipulator = fileManipulator;
        }

        /// <summary>
        /// Tries to find the backup of a setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="backupFilePath">The backup file path.</param>
        /// <returns>
        /// A value indicating whether a backup was found.
        /// </returns>
        public bool TryFindBackup(string setupFilePath, out string backupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
            {
                throw new ArgumentNullException("setupFilePath");
            }

            backupFilePath = null;
            // Only the file name is used, so setups with the same name in different folders map to
            // the same backup file.
            string fileName = Path.GetFileName(setupFilePath);
            // For example "Car.toolset" becomes "Car.toolset.backup" in the backup directory.
            string backupFileName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", fileName, s_backupExtension);
            string fullBackupFilePath = Path.Combine(this.m_backupDirectory, backupFileName);

            if (this.m_fileManipulator.FileExists(fullBackupFilePath))
            {
                backupFilePath = fullBackupFilePath;
            }

            // The result is true exactly when the backup file exists; otherwise the out value
            // stays null.
            return !string.IsNullOrEmpty(backupFilePath);
        }

        /// <summary>
        /// Tries to restore a setup backup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="backupFilePath">The backup file path.</param>
        /// <param name="existingSetupNames">The existing setup names.</param>
        /// <param name="restoredSetupPath">The restored setup path.</param>
        /// <returns>
        /// A value indicating whether the setup file could be restored.
        /// </returns>
        public bool TryRestoreBackup(string setupFilePath, string backupFilePath, IEnumerable<string> existingSetupNames, out string restoredSetupPath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
            {
                throw new ArgumentNullException("setupFilePath");
            }

            if (string.IsNullOrEmpty(backupFilePath))
            {
                throw new ArgumentNullException("backupFilePath");
            }
            
            if (existingSetupNames == null)
            {
                throw new ArgumentNullException("existingSetupNames");
            }

            bool isRestored = false;
            restoredSetupPath = null;

            if (this.m_fileManipulator.FileExists(backupFilePath))
            {
                // The restored name is built from a resource format applied to the setup name
                // without its extension, so the restore never overwrites the original file.
                string setupName = string.Format(CultureInfo.InvariantCulture, BackupResources.RestoredSetupFileNameFormat, Path.GetFileNameWithoutExtension(setupFilePath));
                restoredSetupPath = Path.Combine(this.m_setupsDirectory, string.Format(CultureInfo.InvariantCulture, "{0}{1}", setupName, s_toolsetExtension));

                // If a file with that name already exists, a numbered name is generated from
                // existingSetupNames. The resulting path itself is not checked for existence
                // again.
                if (this.m_fileManipulator.FileExists(restoredSetupPath))
                {
                    setupName = NumberedNameGenerator.Generate(setupName, existingSetupNames);
                    restoredSetupPath = Path.Combine(this.m_setupsDirectory, string.Format(CultureInfo.InvariantCulture, "{0}{1}", setupName, s_toolsetExtension));
                }

                // On success the backup file has been deleted; on failure the error is logged and
                // the path is reset to null.
                isRestored = this.m_fileManipulator.TryPerformRestore(backupFilePath, restoredSetupPath, LogRestoreError);
                if (!isRestored)
                {
                    restoredSetupPath = null;
                }
            }

            return isRestored;
        }

        /// <summary>
        /// Removes the backup.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public void RemoveBackup(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            this.m_fileManipulator.DeleteFile(filePath, LogDeleteError);
        }

        /// <summary>
        /// Logs the restore error.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="error">The error.</param>
        private static void LogRestoreError(string filePath, string error)
        {
            // The current culture is used here because the message is for people, while paths are
            // formatted with the invariant culture.
            LogError(string.Format(CultureInfo.CurrentCulture, BackupResources.Error_FailedToRestoreBackup, filePath, error));
        }

        /// <summary>
        /// Logs the delete error.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="error">The error.</param>
        private static void LogDeleteError(string filePath, string error)
        {
            LogError(string.Format(CultureInfo.CurrentCulture, BackupResources.Error_FailedToDeleteBackup, filePath, error));
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="error">The error.</param>
        private static void LogError(string error)
        {
            // All backup errors are written to the shared log under the single source name "Setup
            // Restore".
            Log.Add(Severity.Error, s_source, error);
        }
    }
}

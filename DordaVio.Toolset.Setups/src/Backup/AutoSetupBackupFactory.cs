namespace DordaVio.Toolset.Setups.Backup
{
    using System;

    /// <summary>
    /// Implements a factory that creates the backup.
    /// </summary>
    public sealed class AutoSetupBackupFactory : IAutoSetupBackupFactory
    {
        /// <summary>
        /// The backup directory
        /// </summary>
        private readonly string m_backupDirectory;

        /// <summary>
        /// The file manipulator.
        /// </summary>
        private readonly IFileManipulator m_fileManipulator;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSetupBackupFactory"/> class.
        /// </summary>
        /// <param name="backupDirectory">
        /// The backup directory.
        /// </param>
        /// <param name="fileManipulator">
        /// The file manipulator.
        /// </param>
        public AutoSetupBackupFactory(string backupDirectory, IFileManipulator fileManipulator)
        {
            // An empty directory is reported with ArgumentNullException, just like a null one.
            if (string.IsNullOrEmpty(backupDirectory))
            {
                throw new ArgumentNullException("backupDirectory");
            }

            if (fileManipulator == null)
            {
                throw new ArgumentNullException("fileManipulator");
            }

            this.m_backupDirectory = backupDirectory;
            this.m_fileManipulator = fileManipulator;
        }

        /// <summary>
        /// Creates the backup.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <returns>
        /// The backup.
        /// </returns>
        public IAutoSetupBackup Create(string setupFilePath)
        {
            if (string.IsNullOrEmpty(setupFilePath))
            {
                throw new ArgumentNullException("setupFilePath");
            }

            // Each call returns a new backup object for one setup file; all of them share the
            // directory and the file manipulator.
            return new AutoSetupBackup(this.m_backupDirectory, setupFilePath, this.m_fileManipulator);
        }
    }
}

/*
 * Copies a setup file into a backup directory at construction and removes that copy on Dispose,
 * but only after MarkSaveSucceeded has been called, so a save that never succeeds leaves the
 * backup in place. Directory creation, copying and deletion go through the injected file
 * manipulator, which reports failures to the logging callbacks here as warnings instead of
 * throwing. Callers construct the object before saving, mark success afterwards, then dispose it.
 */
using System;
using System.Globalization;
using System.IO;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Setups.Backup
{
    /// <summary>
    /// Represents a runtime snapshot of a setup with file saved in an autodetected backup location
    /// </summary>
    public sealed class AutoSetupBackup : IAutoSetupBackup, IDisposable
    {
        private readonly string m_backupDirectory;
        private readonly string m_setupFilePath;
        private readonly IFileManipulator m_fileManipulator;
        /// <summary>
        /// Stays null when directory creation or the copy fails, which leaves Dispose nothing to
        /// delete.
        /// </summary>
        private string m_backupFilePath;
        private bool m_saveSucceeded;
        private const string s_source = "Auto Setup Backup";
        private const string s_backupExtension = ".backup";

        internal AutoSetupBackup (string backupDirectory, string setupFilePath, IFileManipulator fileManipulator)
        {
            // Empty strings are rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(backupDirectory)) {
                throw new ArgumentNullException("backupDirectory");
            }

            if (string.IsNullOrEmpty(setupFilePath)) {
                throw new ArgumentNullException("setupFilePath");
            }

            if (fileManipulator == null) {
                throw new ArgumentNullException("fileManipulator");
            }

            m_backupDirectory = backupDirectory;
            m_setupFilePath = setupFilePath;
            m_fileManipulator = fileManipulator;
            // Runs in the constructor so the copy exists before the caller starts overwriting the
            // setup file.
            CreateBackup();
        }

        #region IDisposable Implementation

        /// <summary>
        /// Manages the dispose act
        /// </summary>
        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Deletion happens only when disposing is true, which is the call made from Dispose.
        /// </summary>
        private void Dispose (bool disposing)
        {
            // Delete the backup file if the save action succeeded
            if (disposing && m_saveSucceeded && !string.IsNullOrEmpty(m_backupFilePath)) {
                m_fileManipulator.DeleteFile(m_backupFilePath, LogFileError);
            }
        }
        #endregion IDisposable Implementation

        /// <summary>
        /// Marks that the save action succeeded
        /// </summary>
        public void MarkSaveSucceeded ()
        {
            m_saveSucceeded = true;
        }

        private void CreateBackup ()
        {
            string potentialBackup = null;
            if (m_fileManipulator.TryCreateBackupDirectory(m_backupDirectory, LogDirectoryCreationError)) {
                string setupFileName = Path.GetFileName(m_setupFilePath);
                // For example, setup file "C:\a\plant.cfg" with directory "D:\bak" gives
                // "D:\bak\plant.cfg.backup".
                string backupFileName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", setupFileName, s_backupExtension);
                potentialBackup = Path.Combine(m_backupDirectory, backupFileName);
                if (m_fileManipulator.TryPerformBackup(m_setupFilePath, potentialBackup, LogFileError)) {
                    // Recorded only after the copy succeeds, so Dispose never deletes a path that
                    // was never written.
                    m_backupFilePath = potentialBackup;
                }
            }
        }

        private static void LogFileError (string filePath, string error)
        {
            Log.Add(Severity.Warning, s_source, string.Format(CultureInfo.CurrentCulture, BackupResources.Error_FailedToCreateBackup, filePath, error));
        }

        private void LogDirectoryCreationError (string error)
        {
            // The callback receives only the error text, so the directory path comes from the
            // field.
            Log.Add(Severity.Warning, s_source, string.Format(CultureInfo.CurrentCulture, BackupResources.Error_FailedToCreateBackupDirectory, m_backupDirectory, error));
        }
    }
}

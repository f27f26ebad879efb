namespace DordaVio.Toolset.Setups.Backup
{
    using System;
    using System.IO;
    using System.Security;

    /// <summary>
    /// Implements a class that performs file manipulations under the covers.
    /// </summary>
    public sealed class FileManipulator : IFileManipulator
    {
        #region Fields

        /// <summary>
        /// The instance.
        /// </summary>
        private static readonly Lazy<IFileManipulator> s_instance = new Lazy<IFileManipulator>(() => new FileManipulator());

        #endregion

        #region Constructor

        /// <summary>
        /// Prevents a default instance of the <see cref="FileManipulator"/> class from being created.
        /// </summary>
        private FileManipulator()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static IFileManipulator Instance
        {
            get
            {
                // The instance is created on first access; Lazy<T> makes that creation thread-safe
                // by default.
                return s_instance.Value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks whether the file exists.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// A value indicating whether the file exists.
        /// </returns>
        public bool FileExists(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            return File.Exists(filePath);
        }

        /// <summary>
        /// Performs the backup.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="targetPath">The target path.</param>
        /// <param name="logCallback">The log callback.</param>
        /// <returns>A value indicating whether the backup could be performed.</returns>
        public bool TryPerformBackup(string sourcePath, string targetPath, Action<string, string> logCallback)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                throw new ArgumentNullException("sourcePath");
            }
            
            if (string.IsNullOrEmpty(targetPath))
            {
                throw new ArgumentNullException("targetPath");
            }

            if (logCallback == null)
            {
                throw new ArgumentNullException("logCallback");
            }

            // If the source does not exist, TryFileOperation returns false and calls neither the
            // operation nor the log callback.
            return TryFileOperation(
                sourcePath,
                () =>
                    {
                        if (File.Exists(targetPath))
                        {
                            // A read-only target would make the copy fail, so the flag is cleared
                            // and the old file deleted before copying.
                            FileInfo destinationBackupFile = new FileInfo(targetPath) { IsReadOnly = false };
                            destinationBackupFile.Delete();
                        }

                        File.Copy(sourcePath, targetPath, true);
                    },
                logCallback);
        }

        /// <summary>
        /// Performs the restore
        /// </summary>
        /// <param name="backupFilePath">
        /// The backup file path.
        /// </param>
        /// <param name="restoredSetupPath">
        /// The restored setup path.
        /// </param>
        /// <param name="logCallback">
        /// The log callback.
        /// </param>
        /// <returns>
        /// A value indicating whether the restore feature could be performed.
        /// </returns>
        public bool TryPerformRestore(string backupFilePath, string restoredSetupPath, Action<string, string> logCallback)
        {
            if (string.IsNullOrEmpty(backupFilePath))
            {
                throw new ArgumentNullException("backupFilePath");
            }

            if (string.IsNullOrEmpty(restoredSetupPath))
            {
                throw new ArgumentNullException("restoredSetupPath");
            }

            if (logCallback == null)
            {
                throw new ArgumentNullException("logCallback");
            }

            bool isRestored = false;
            if (File.Exists(backupFilePath))
            {
                // TryFileOperation checks again that the file exists, so a file deleted between
                // the two checks just gives false.
                isRestored = TryFileOperation(
                    backupFilePath,
                    () =>
                        {
                            // Clearing read-only before copying means the restored file is
                            // writable and the backup can then be deleted.
                            FileInfo backupFile = new FileInfo(backupFilePath) { IsReadOnly = false };
                            backupFile.CopyTo(restoredSetupPath, true);
                            // The backup is deleted only after the copy succeeded; if CopyTo
                            // throws, the backup is kept. A restore can happen only once per
                            // backup.
                            backupFile.Delete();
                        },
                    logCallback);
            }

            return isRestored;
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="logCallback">The log callback.</param>
        public void DeleteFile(string filePath, Action<string, string> logCallback)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            if (logCallback == null)
            {
                throw new ArgumentNullException("logCallback");
            }

            // Failures are only logged; the caller gets no result, and a missing file is silently
            // ignored.
            TryFileOperation(
                filePath,
                () =>
                    File.Delete(filePath),
                logCallback);
        }

        /// <summary>
        /// Tries to create the backup directory.
        /// </summary>
        /// <param name="backupDirectory">
        /// The backup directory.
        /// </param>
        /// <param name="logCallback">
        /// The log callback.
        /// </param>
        /// <returns>
        /// A value indicating whether the file manipulator was able to create the backup directory.
        /// </returns>
        public bool TryCreateBackupDirectory(string backupDirectory, Action<string> logCallback)
        {
            if (string.IsNullOrEmpty(backupDirectory))
            {
                throw new ArgumentNullException("backupDirectory");
            }

            if (logCallback == null)
            {
                throw new ArgumentNullException("logCallback");
            }

            bool isDirectoryCreated = false;
            // An existing directory counts as success and nothing is logged.
            if (!Directory.Exists(backupDirectory))
            {
                isDirectoryCreated = TryDirectoryOperation(
                    () =>
                        {
                            Directory.CreateDirectory(backupDirectory);
                        },
                    logCallback);
            }
            else
            {
                isDirectoryCreated = true;
            }

            return isDirectoryCreated;
        }

        /// <summary>
        /// Tries the file operation.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileOperation">The operation to perform on the file.</param>
        /// <param name="logCallback">The log callback.</param>
        /// <returns>
        /// A value indicating whether the file operation could be performed.
        /// </returns>
        internal static bool TryFileOperation(string filePath, Action fileOperation, Action<string, string> logCallback)
        {
            bool isSucceeded = false;
            // A missing file makes the operation return false without logging anything.
            if (File.Exists(filePath))
            {
                try
                {
                    fileOperation();
                    isSucceeded = true;
                }
                catch (UnauthorizedAccessException)
                {
                    logCallback(filePath, BackupResources.Error_InsufficientPermissions);
                }
                catch (SecurityException)
                {
                    logCallback(filePath, BackupResources.Error_InsufficientPermissions);
                }
                catch (PathTooLongException)
                {
                    logCallback(filePath, BackupResources.Error_PathTooLong);
                }
                catch (NotSupportedException)
                {
                    // NotSupportedException and PathTooLongException are caught before
                    // ArgumentException and IOException, their base types, so that each gets its
                    // own message.
                    logCallback(filePath, BackupResources.Error_InvalidFormat);
                }
                catch (ArgumentException)
                {
                    logCallback(filePath, BackupResources.Error_InvalidFileName);
                }
                catch (IOException)
                {
                    // IOException comes last because DirectoryNotFoundException,
                    // PathTooLongException and FileNotFoundException derive from it.
                    logCallback(filePath, BackupResources.Error_IOException);
                }
            }

            // Only the exception types listed above are caught; any other exception reaches the
            // caller.
            return isSucceeded;
        }

        /// <summary>
        /// Tries the directory operation.
        /// </summary>
        /// <param name="directoryOperation">The operation to perform on the directory.</param>
        /// <param name="logCallback">The log callback.</param>
        /// <returns>A value indicating whether the directory operation could be performed.</returns>
        internal static bool TryDirectoryOperation(Action directoryOperation, Action<string> logCallback)
        {
            bool isSucceeded = false;

            try
            {
                directoryOperation();
                isSucceeded = true;
            }
            catch (NotSupportedException)
            {
                // The catch order matters: DirectoryNotFoundException and PathTooLongException
                // derive from IOException and must be caught before it.
                logCallback(BackupResources.Error_PathContainsAnInvalidColon);
            }
            catch (DirectoryNotFoundException)
            {
                logCallback(BackupResources.Error_PathNotFound);
            }
            catch (PathTooLongException)
            {
                logCallback(BackupResources.Error_PathTooLong);
            }
            catch (UnauthorizedAccessException)
            {
                logCallback(BackupResources.Error_InsufficientPermissions);
            }
            catch (ArgumentException)
            {
                logCallback(BackupResources.Error_InvalidPath);
            }
            catch (IOException)
            {
                logCallback(BackupResources.Error_IOException);
            }

            return isSucceeded;
        }

        #endregion
    }
}

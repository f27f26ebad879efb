using System;
using Qualefen.Chp.CodePackage;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using Research = DordaVio;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace DordaVio.Toolset.MetadataInstaller
{
    /// <summary>
    /// Main application entry point.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Flag that specifies whether the application was installed in silent mode,
        /// where no dialogs are shown and errors are ignored.
        /// </summary>
        private static bool m_silent;

        /// <summary>
        /// The metedata toolset file extension.
        /// </summary>
        private const string s_toolsetExtension = ".toolset";

        /// <summary>
        /// The watch page file extension.
        /// </summary>
        private const string s_watchPageExtension = ".twp";

        /// <summary>
        /// The code package file extension.
        /// </summary>
        private const string s_codeExtension = ".code";

        /// <summary>
        /// The library file extension.
        /// </summary>
        private const string s_libraryFileExtension = ".tlf";

        /// <summary>
        /// The capabilities token file extension.
        /// </summary>
        private const string s_tokenExtension = ".token";

        /// <summary>
        /// The setups sub-store name.
        /// </summary>
        private const string s_setupsSubStoreName = "Setups";

        /// <summary>
        /// The settings sub store name.
        /// </summary>
        private const string s_settingsSubStoreName = "Settings";

        /// <summary>
        /// The library sub store name.
        /// </summary>
        private const string s_librarySubStoreName = "Library";

        /// <summary>
        /// The code package cache file name.
        /// </summary>
        private const string s_codePackageCacheFileName = "CodePackages.bin";

        /// <summary>
        /// The silent parameter specifier.
        /// </summary>
        private const string s_silentParameter = "/s";

        /// <summary>
        /// The default verb that is used to process a file when no verb is passed into the call.
        /// </summary>
        private const string s_defaultVerb = "install";

        /// <summary>
        /// The installation information.
        /// </summary>
        private static List<string> m_information = new List<string>();

        /// <summary>
        /// The installation errors.
        /// </summary>
        private static List<string> m_errors = new List<string>();

        /// <summary>
        /// The installation summary messages.
        /// </summary>
        private static List<string> m_messages = new List<string>();

        /// <summary>
        /// The main application entry point.
        /// </summary>
        /// <param name="args">The command line parameters passed to the application.</param>
        [STAThread]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "Metadata is safe to be used here.")]
        static void Main(string[] args)
        {
            if (args.Any())
            {
                // The last parameter will always specify whether or not we are in silent mode.
                m_silent = args.Last() == s_silentParameter;

                // Get all the files passed on the command line.
                foreach (string argument in args.Where(a => a != s_silentParameter))
                {
                    ProcessFile(argument);
                }

                if (!m_silent)
                {
                    ShowMessages();
                }
            }
        }

        /// <summary>
        /// Processes the specified file.
        /// </summary>
        /// <param name="filePath">The path to the file.</param>
        /// <param name="verb">The verb that will be used to determine how to process the file.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "filePath has already been validated in the Main function.")]
        private static void ProcessFile(string filePath, string verb = null)
        {
            // Check what type of file is passed on the command line.
            string extension = Path.GetExtension(filePath).ToLower();

            if (!string.IsNullOrEmpty(extension))
            {
                // Process the file based on its extension.
                switch (extension)
                {
                    case s_toolsetExtension:
                        ProcessToolsetFile(filePath);
                        break;

                    case s_watchPageExtension:
                        ProcessWatchPage(filePath);
                        break;

                    case s_codeExtension:
                        ProcessCodePackage(filePath);
                        break;

                    case s_libraryFileExtension:
                        ProcessLibraryFile(filePath);
                        break;

                    case s_tokenExtension:
                        ProcessTokenFile(filePath);
                        break;

                    default:
                        ProcessUnknownFile(filePath, verb);
                        break;
                }
            }
            else
            {
                m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.NoFileExtension, filePath));
            }
        }

        /// <summary>
        /// Processes the specified toolset file.
        /// </summary>
        /// <param name="filePath">The path to the toolset file.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "file path has already been validated within ProcessFile.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessToolsetFile(string filePath)
        {
            // Check the specified toolset file exists.
            if (File.Exists(filePath))
            {
                bool success = false;
                string metadataCacheDirectory = ApplicationDetails.GetHiddenSubStore(MetadataCache.StoreName);
                string setupFileDirectory = ApplicationDetails.GetSubStore(s_setupsSubStoreName);
                string metadataName = null;
                string error = null;
                string outputFilePath = null;
                bool partsEaten = false;

                // Open the metadata package and add its contents to the metadata cache.
                try
                {
                    // Open the metadata package.
                    using (ChannelDatabase channelDatabase = new ChannelDatabase(Path.GetTempFileName()))
                    using (DiagnosticOptions diagnosticOptions = new DiagnosticOptions(Path.GetTempFileName()))
                    using (DeviceNameCache deviceNameCache = new DeviceNameCache(ApplicationDetails.GetHiddenFileLocation(DeviceNameCache.HiddenFileName)))
                    using (MetadataCache metadataCache = new MetadataCache(metadataCacheDirectory, false, channelDatabase, deviceNameCache, diagnosticOptions))
                    using (MetadataPackage metadataPackage = MetadataPackage.OpenRead(filePath))
                    {
                        if (metadataPackage.UniqueIdentifier == Guid.Empty)
                        {
                            // Do nothing - purposely eat this metadata
                            partsEaten = true;
                        }

                        // Make a note of the metadata file name,
                        // so we can use it in the success message.
                        metadataName = metadataPackage.MetadataKey.MetafileName + "_" +
                                       metadataPackage.MetadataKey.AssemblyVersion?.ToString();

                        // Add the metadata to the cache.
                        metadataCache.Update(metadataPackage);
                    }

                    // Copy the setup file to the correct location.
                    if (!partsEaten)
                    {
                        // Check the target directory exists.
                        if (!Directory.Exists(setupFileDirectory))
                        {
                            Directory.CreateDirectory(setupFileDirectory);
                        }

                        outputFilePath = Path.Combine(setupFileDirectory, Path.GetFileName(filePath));

                        if (File.Exists(outputFilePath))
                        {
                            if (m_silent)
                            {
                                outputFilePath = GenerateUniqueOutputFilePath(setupFileDirectory, filePath);

                                File.Copy(filePath, Path.Combine(setupFileDirectory, outputFilePath));
                            }
                            else
                            {
                                MessageBoxResult result = MessageBox.Show(
                                    string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FileAlreadyExistsMessage, outputFilePath),
                                    MetadataInstallerResources.FileAlreadyExistsMessageBoxTitle,
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);

                                if (result == MessageBoxResult.Yes)
                                {
                                    File.Copy(filePath, outputFilePath, true);
                                }
                                else if (result == MessageBoxResult.No)
                                {
                                    outputFilePath = GenerateUniqueOutputFilePath(setupFileDirectory, filePath);

                                    File.Copy(filePath, Path.Combine(setupFileDirectory, outputFilePath));
                                }
                            }
                        }
                        else
                        {
                            File.Copy(filePath, Path.Combine(setupFileDirectory, outputFilePath));
                        }
                    }

                    success = true;
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (NotSupportedException ex)
                {
                    error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = ex.Message;
                }

                // Add the success or failure messages to the output.
                if (!m_silent)
                {
                    if (success)
                    {
                        m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledMetadata, metadataName));
                        if (!partsEaten)
                        {
                            m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledSetup, filePath, outputFilePath));
                        }
                    }
                    else
                    {
                        m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallMetadata, filePath, error));
                        if (!partsEaten)
                        {
                            m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallSetup, filePath, error));
                        }
                    }
                }
            }
            else if (!m_silent)
            {
                AddFileNotFoundError(filePath);
            }
        }

        /// <summary>
        /// Processes the given watch page.
        /// </summary>
        /// <param name="filePath">The path to the watch page file.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "file path has already been validated within ProcessFile.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessWatchPage(string filePath)
        {
            // Check the specified watch page file exists.
            if (File.Exists(filePath))
            {
                bool success = false;
                string watchPageDirectory = ApplicationDetails.GetSubStore(s_settingsSubStoreName);

                string error = null;
                string outputFilePath = null;
                try
                {
                    // Check the target directory exists.
                    outputFilePath = CopyFile(watchPageDirectory, filePath);

                    success = true;
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (NotSupportedException ex)
                {
                    error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = ex.Message;
                }

                // Add the success or failure messages to the output.
                if (!m_silent)
                {
                    if (success)
                    {
                        m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledWatchPage, filePath, outputFilePath));
                    }
                    else
                    {
                        m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallWatchPage, filePath, error));
                    }
                }
            }
            else if (!m_silent)
            {
                AddFileNotFoundError(filePath);
            }
        }

        /// <summary>
        /// Processes the given code package.
        /// </summary>
        /// <param name="filePath">The path to the file containing the code package.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "file path has already been validated within ProcessFile.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessCodePackage(string filePath)
        {
            // Check the specified code package file exists.
            if (File.Exists(filePath))
            {
                bool success = false;

                // Add the package to the code package cache.
                string codePackageCache = ApplicationDetails.GetHiddenFileLocation(s_codePackageCacheFileName);

                string error = null;
                try
                {
                    Qualefen.Chp.CodePackage.CodePackage codePackage;

                    using (CodePackageCache cache = new CodePackageCache(codePackageCache))
                    {
                        success = cache.TryAdd(filePath, out codePackage, out error);
                    }

                    // If the add was successful process the files that are contained within it.
                    if (success && codePackage != null)
                    {
                        string codePackageTempFolder = string.Empty;
                        bool usedTemporaryFolder = false;

                        // Process the imported PC files.
                        if (codePackage.Manifest.PCFiles.Any())
                        {
                            usedTemporaryFolder = Research.FileExtensions.TryCreateTempFolder(out codePackageTempFolder);

                            if (usedTemporaryFolder)
                            {
                                foreach (PCFile pcFile in codePackage.Manifest.PCFiles)
                                {
                                    string pcFileTempPath = Path.Combine(codePackageTempFolder, Path.GetFileName(pcFile.Path));

                                    using (Stream source = codePackage.GetPCFileStream(pcFile))
                                    using (FileStream destination = File.OpenWrite(pcFileTempPath))
                                    {
                                        source.CopyTo(destination);
                                    }

                                    ProcessFile(pcFileTempPath, pcFile.Verb);

                                    Research.FileExtensions.TryDelete(pcFileTempPath);
                                }
                            }
                        }

                        // Process the included metadata.
                        if (codePackage.Manifest.MetadataFile != null)
                        {
                            usedTemporaryFolder = usedTemporaryFolder || Research.FileExtensions.TryCreateTempFolder(out codePackageTempFolder);

                            if (usedTemporaryFolder)
                            {
                                string temporaryMetadataPath = Path.Combine(codePackageTempFolder, Path.GetFileName(codePackage.Manifest.MetadataFile.Path));

                                using (Stream source = (codePackage as DordaVio.Toolset.Ethernet.CodeLoading.CodePackage).GetMetadataFileStream())
                                using (FileStream destination = File.OpenWrite(temporaryMetadataPath))
                                {
                                    source.CopyTo(destination);
                                }

                                ProcessToolsetFile(temporaryMetadataPath);

                                Research.FileExtensions.TryDelete(temporaryMetadataPath);
                            }
                        }

                        if (usedTemporaryFolder)
                        {
                            Research.FileExtensions.TryDeleteFolder(codePackageTempFolder);
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (NotSupportedException ex)
                {
                    error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = ex.Message;
                }

                // Add the success or failure messages to the output.
                if (!m_silent)
                {
                    if (success)
                    {
                        m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledCodePackage, filePath));
                    }
                    else
                    {
                        m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallCodePackage, filePath, error));
                    }
                }
            }
            else if (!m_silent)
            {
                AddFileNotFoundError(filePath);
            }
        }

        /// <summary>
        /// Processes the given library file.
        /// </summary>
        /// <param name="filePath">The path to the library file.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "file path has already been validated within ProcessFile.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessLibraryFile(string filePath)
        {
            // Check the specified library file exists.
            if (File.Exists(filePath))
            {
                bool success = false;
                string libraryDirectory = ApplicationDetails.GetSubStore(s_librarySubStoreName);

                string error = null;
                string outputFilePath = null;
                try
                {
                    // Check the target directory exists.
                    outputFilePath = CopyFile(libraryDirectory, filePath);

                    success = true;
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (NotSupportedException ex)
                {
                    error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = ex.Message;
                }

                // Add the success or failure messages to the output.
                if (!m_silent)
                {
                    if (success)
                    {
                        m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledLibraryFile, filePath, outputFilePath));
                    }
                    else
                    {
                        m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallLibraryFile, filePath, error));
                    }
                }
            }
            else if (!m_silent)
            {
                AddFileNotFoundError(filePath);
            }
        }

        /// <summary>
        /// Processes the given capabilities token.
        /// </summary>
        /// <param name="filePath">The path to the capabilities token file.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessTokenFile(string filePath)
        {
            // Check the specified capabilities token file exists.
            if (File.Exists(filePath))
            {
                bool success = false;

                string error = null;
                try
                {
                    using (Stream capabilitiesTokenFileStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                    {
                        CapabilitiesTokenCache.Instance.Add(capabilitiesTokenFileStream);
                    }
                    success = true;
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                }
                catch (IOException ex)
                {
                    error = ex.Message;
                }
                catch (NotSupportedException ex)
                {
                    error = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = ex.Message;
                }

                // Add the success or failure messages to the output.
                if (!m_silent)
                {
                    if (success)
                    {
                        m_information.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.SuccessfullyInstalledCapabilitiesToken, filePath));
                    }
                    else
                    {
                        m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallCapabilitiesToken, filePath, error));
                    }
                }
            }
            else if (!m_silent)
            {
                AddFileNotFoundError(filePath);
            }
        }

        /// <summary>
        /// Processes the given file uses its registered verb.
        /// </summary>
        /// <param name="filePath">The path to the file to be processed.</param>
        /// <param name="verb">The verb.</param>
        /// <exception cref="ArgumentException">The verb is either malformed or does not correspond to a registered verb on the machine.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods.", Justification = "file path has already been validated within ProcessFile.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types.", Justification = "Exception does not need to be logged, it just needs to be captured and shown to the user.")]
        private static void ProcessUnknownFile(string filePath, string verb)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(filePath)
                {
                    Verb = verb ?? s_defaultVerb,
                    UseShellExecute = true
                };

                if (psi.Verbs.Contains(psi.Verb))
                {
                    using (Process proc = new Process() { StartInfo = psi })
                    {
                        if (proc.Start())
                        {
                            proc.WaitForExit();
                        }
                    }
                }
                else
                {
                    m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FileTypeDoesNotHaveVerbRegistered, Path.GetExtension(filePath), verb));
                }
            }
            catch (Exception ex) when
                (
                       ex is ArgumentException
                    || ex is NotSupportedException
                    || ex is IOException
                    || ex is ObjectDisposedException
                    || ex is System.ComponentModel.Win32Exception
                )
            {
                m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FailedToInstallFile, filePath, ex.Message));
            }
        }

        /// <summary>
        /// Adds the file not found error.
        /// </summary>
        /// <param name="filePath">The path to the file that was not found.</param>
        private static void AddFileNotFoundError(string filePath)
        {
            m_errors.Add(string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FileNotFound, filePath));
        }

        /// <summary>
        /// Shows the messages.
        /// </summary>
        private static void ShowMessages()
        {
            if (m_information.Any())
            {
                m_messages.AddRange(m_information);
                if (m_errors.Any())
                {
                    m_messages.Add("");
                    m_messages.Add("Errors:");
                    m_messages.AddRange(m_errors);
                    MessageBox.Show(string.Join(Environment.NewLine, m_messages), MetadataInstallerResources.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(string.Join(Environment.NewLine, m_messages), MetadataInstallerResources.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else if (m_errors.Any())
            {
                m_messages.Add("Errors:");
                m_messages.AddRange(m_errors);
                MessageBox.Show(string.Join(Environment.NewLine, m_messages), MetadataInstallerResources.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "DordaVio.Toolset.MetadataInstaller.ApplicationDetails.GetSubStore(System.String)", Justification = "Performance doesn't care."), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", Justification = "Performance doesn't care.")]
        private static string GenerateUniqueOutputFilePath(string directory, string filePath)
        {
            string outputFilePath;
            string fileNameNoExt = Path.GetFileNameWithoutExtension(filePath);
            string fileExtension = Path.GetExtension(filePath);

            int i = 1;
            do
            {
                outputFilePath = Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", fileNameNoExt, i, fileExtension));
                i++;
            }
            while (File.Exists(outputFilePath));

            return outputFilePath;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", Justification = "Performance doesn't care.")]
        private static string CopyFile(string directory, string filePath)
        {
            // Check the target directory exists.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string outputFilePath = Path.Combine(directory, Path.GetFileName(filePath));
            if (m_silent)
            {
                File.Copy(filePath, outputFilePath, true);
            }
            else if (File.Exists(outputFilePath))
            {
                MessageBoxResult result = MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture, MetadataInstallerResources.FileAlreadyExistsMessage, outputFilePath),
                MetadataInstallerResources.FileAlreadyExistsMessageBoxTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    File.Copy(filePath, outputFilePath, true);
                }
                else if (result == MessageBoxResult.No)
                {
                    outputFilePath = GenerateUniqueOutputFilePath(directory, filePath);

                    File.Copy(filePath, Path.Combine(directory, outputFilePath));
                }
            }
            else
            {
                File.Copy(filePath, Path.Combine(directory, outputFilePath));
            }
            return outputFilePath;
        }

        #region Debug logging

        [Conditional("DEBUG")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1305:SpecifyIFormatProvider", Justification = "Performance not relevant.")]
        private static void Log(string message)
        {
#if DEBUG
            Debug.WriteLine(message);
#endif
        }

        [Conditional("DEBUG")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1305:SpecifyIFormatProvider", Justification = "Performance not relevant.")]
        private static void Log()
        {
#if DEBUG
            Debug.WriteLine("");
#endif
        }

        #endregion Debug logging
    }
}

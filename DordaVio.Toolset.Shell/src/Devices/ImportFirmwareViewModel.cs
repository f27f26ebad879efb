/*
 * Lets the user pick firmware code package files, loads them in the background, lists the ones
 * that loaded and the ones that failed, and then imports the chosen set. Loading and importing
 * both run on the thread pool through Parallel.ForEach, and the UI thread picks up the result
 * after each await. The packages that loaded are held in m_selectedPackages, keyed by file path;
 * that dictionary feeds the CodePackages list, the duplicate-title check and the import. Setting
 * IsLoadingCodePackages or IsImportingCodePackages calls UpdateCommands, which turns the commands
 * and AllowClose on or off and clears ImportComplete. Importing adds each package to the cache and
 * runs any PC files or metadata file it carries through the shell.
 */
using Qualefen.Chp.CodePackage;
using DordaVio.Toolset.Ethernet.CodeLoading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CodePackage = Qualefen.Chp.CodePackage.CodePackage;
using Version = System.Version;

namespace DordaVio.Toolset.Shell.Devices
{
    public class ImportFirmwareViewModel : Toolset.ViewModels.NotifyPropertyChangedBase
    {
        private CodePackageCache m_codePackageCache;
        private bool m_isLoadingCodePackages;
        private bool m_isImportingCodePackages;
        private bool m_importComplete;
        private bool m_havePreviouslyImported;
        private const string s_metadataFileVerb = "install";
        private ObservableCollection<CodePackage> m_codePackages = new ObservableCollection<CodePackage>();
        private ObservableCollection<string> m_failures = new ObservableCollection<string>();
        /// <summary>
        /// Keyed by full file path, so picking the same file again keeps the package loaded first.
        /// Entries stay here until a dialog closes with no files or an import finishes, so a later
        /// pick adds to the earlier set.
        /// </summary>
        private ConcurrentDictionary<string, CodePackage> m_selectedPackages = new ConcurrentDictionary<string, CodePackage>();
        private bool m_allowClose = true;
        private readonly PropertyChangedEventArgs m_isLoadingCodePackagesChangedArgs = new PropertyChangedEventArgs("IsLoadingCodePackages");
        private readonly PropertyChangedEventArgs m_isImportingCodePackagesChangedArgs = new PropertyChangedEventArgs("IsImportingCodePackages");
        private readonly PropertyChangedEventArgs m_allowCloseChangedArgs = new PropertyChangedEventArgs("AllowClose");
        private readonly PropertyChangedEventArgs m_importCompleteChangedArgs = new PropertyChangedEventArgs("ImportComplete");
        private readonly PropertyChangedEventArgs m_havePreviouslyImportedChangedArgs = new PropertyChangedEventArgs("HavePreviouslyImported");
        private readonly PropertyChangedEventArgs m_duplicatePackageTitlesSelectedChangedArgs = new PropertyChangedEventArgs("DuplicatePackageTitlesSelected");

        public ImportFirmwareViewModel(CodePackageCache codePackageCache)
        {
            m_codePackageCache = codePackageCache;
            OpenFileSelectionDialogCommand = new Toolset.ViewModels.ParameterlessCommand(OpenFileSelectionDialog);
            ImportCodePackagesCommand = new Toolset.ViewModels.ParameterlessCommand(ImportCodePackages);
            // Import stays disabled until a load has filled CodePackages.
            ImportCodePackagesCommand.IsExecuteDisabled = true;
        }

        public ObservableCollection<CodePackage> CodePackages
        {
            get
            {
                return m_codePackages;
            }
        }

        public ObservableCollection<string> Failures
        {
            get
            {
                return m_failures;
            }
        }

        public bool IsLoadingCodePackages
        {
            get
            {
                return m_isLoadingCodePackages;
            }
            private set
            {
                if (m_isLoadingCodePackages != value)
                {
                    m_isLoadingCodePackages = value;
                    // UpdateCommands runs before the change is raised, so bindings see the command
                    // states and AllowClose that match the new value.
                    UpdateCommands(m_isLoadingCodePackages);
                    OnPropertyChanged(m_isLoadingCodePackagesChangedArgs);
                }
            }
        }

        public bool IsImportingCodePackages
        {
            get
            {
                return m_isImportingCodePackages;
            }
            private set
            {
                if (m_isImportingCodePackages != value)
                {
                    m_isImportingCodePackages = value;
                    UpdateCommands(m_isImportingCodePackages);
                    OnPropertyChanged(m_isImportingCodePackagesChangedArgs);
                }
            }
        }

        public bool AllowClose
        {
            get
            {
                return m_allowClose;
            }
            private set
            {
                if (m_allowClose != value)
                {
                    m_allowClose = value;
                    OnPropertyChanged(m_allowCloseChangedArgs);
                }
            }
        }

        public bool ImportComplete
        {
            get
            {
                return m_importComplete;
            }
            private set
            {
                if (m_importComplete != value)
                {
                    m_importComplete = value;

                    // This is the only place HavePreviouslyImported is set, and it is set only to
                    // true, so once any import completes it stays true for the life of this
                    // object.
                    if (m_importComplete && !m_havePreviouslyImported)
                    {
                        HavePreviouslyImported = true;
                    }

                    OnPropertyChanged(m_importCompleteChangedArgs);
                }
            }
        }

        public bool HavePreviouslyImported
        {
            get
            {
                return m_havePreviouslyImported;
            }
            private set
            {
                if (m_havePreviouslyImported != value)
                {
                    m_havePreviouslyImported = value;
                    OnPropertyChanged(m_havePreviouslyImportedChangedArgs);
                }
            }
        }

        public bool DuplicatePackageTitlesSelected
        {
            get
            {
                // Compares the count of distinct titles with the count of packages. For example,
                // titles A, A and B give 2 distinct against 3 entries, so the result is true. It
                // is computed on each read and is raised by hand wherever m_selectedPackages
                // changes.
                return m_selectedPackages.Select((c) => { return c.Value.Properties.Title; }).Distinct().Count() != m_selectedPackages.Count();
            }
        }

        public Toolset.ViewModels.ParameterlessCommand OpenFileSelectionDialogCommand { get; private set; }

        private void OpenFileSelectionDialog()
        {
            // Each time the dialog opens it clears the previous list, the failures and the
            // completion flag. m_selectedPackages is not cleared here.
            ImportComplete = false;
            m_codePackages.Clear();
            m_failures.Clear();

            string[] filePaths = null;

            // Create an Open File dialog for the CodePackage.
            using (OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = DevicesResources.Title_ImportFirmwareDialog,
                Filter = string.Format(System.Globalization.CultureInfo.CurrentCulture, DevicesResources.Filter_CodeFileImport, Qualefen.Chp.CodePackage.CodePackage.FileExtensionWithPeriod),
                Multiselect = true,
            })
            {
                dialog.ShowDialog();
                // The result of ShowDialog is not checked. A cancelled dialog leaves FileNames
                // empty, and that sends control to the else branch.
                filePaths = dialog.FileNames;
            }

            // If we have selected any files, start the loading task.
            if (filePaths.Any())
            {
                // Attempt to prepare the Code Packages on another thread so as
                // not to block the UI.
                LoadCodePackages(filePaths);
            }
            else
            {
                // When no file was chosen, earlier selections are dropped and import is disabled.
                m_selectedPackages.Clear();
                OnPropertyChanged(m_duplicatePackageTitlesSelectedChangedArgs);
                ImportCodePackagesCommand.IsExecuteDisabled = true;
            }

            return;
        }

        /// <summary>
        /// async void, so it returns to the caller at the first await. The code after the await
        /// runs after every file has been tried.
        /// </summary>
        private async void LoadCodePackages(string[] filePaths)
        {
            // A concurrent queue, because the parallel loaders add to it from several threads at
            // once.
            ConcurrentQueue<string> failures = new ConcurrentQueue<string>();

            // Notify that Code Package loading is commencing.
            IsLoadingCodePackages = true;

            // Load the Code Packages.
            await Task.Run(() =>
            {
                // Each file is opened and parsed on its own thread-pool thread. They all share
                // m_selectedPackages and the failures queue.
                Parallel.ForEach(filePaths, (filePath) =>
                {
                    LoadCodePackage(filePath, failures);
                });

                return;
            });

            // Create the Failures collection.
            if (failures.Any())
            {
                // Failures are listed in the order the threads queued them. Packages are then
                // added to CodePackages sorted by title with the natural string comparer. Loading
                // is set to false only after CodePackages is filled, so UpdateCommands can enable
                // import.
                m_failures.AddRange(failures.AsEnumerable<string>());
            }

            // Update the Packages collection.
            m_codePackages.AddRange(m_selectedPackages.OrderBy(p => p.Value.Properties.Title, DordaVio.NaturalStringComparer.Instance).Select(p => p.Value));

            // Notify that Code Package loading is complete.
            IsLoadingCodePackages = false;
        }

        private void LoadCodePackage(string filePath, ConcurrentQueue<string> failures)
        {
            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    CodePackage package;
                    Version metadataVersion;

                    // TryLoad returning false means the file opened but is not a usable package,
                    // and it is counted as a failure like an exception.
                    if ((Ethernet.CodeLoading.CodePackage.TryLoad(stream, out package, out metadataVersion)))
                    {
                        // If the key is already present, TryAdd leaves the existing package in
                        // place and ignores the new one.
                        m_selectedPackages.TryAdd(filePath, package);

                        // Raised for each package added, from the worker thread that loaded it.
                        OnPropertyChanged(m_duplicatePackageTitlesSelectedChangedArgs);
                    }
                    else
                    {
                        failures.Enqueue(filePath);
                    }
                }
            }
            catch (CodePackageException)
            {
                // Each of these exception types records the path as a failure and goes on to the
                // next file. Any other exception is not caught here.
                failures.Enqueue(filePath);
            }
            catch (FileFormatException)
            {
                failures.Enqueue(filePath);
            }
            catch (IOException)
            {
                failures.Enqueue(filePath);
            }
            catch (NotSupportedException)
            {
                failures.Enqueue(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                failures.Enqueue(filePath);
            }

            return;
        }

        public Toolset.ViewModels.ParameterlessCommand ImportCodePackagesCommand { get; private set; }

        private async void ImportCodePackages()
        {
            IsImportingCodePackages = true;

            await Task.Run(() =>
            {
                // Every selected package is imported at the same time, so the processes of
                // different packages can run at once.
                Parallel.ForEach(m_selectedPackages, (codePackage) =>
                {
                    ImportCodePackage(codePackage);
                });

                return;
            });

            // Clearing the importing flag calls UpdateCommands, which sets ImportComplete to
            // false. ImportComplete is therefore set to true after that, or it would be cleared
            // again.
            IsImportingCodePackages = false;

            ImportComplete = true;
            // Everything is cleared after an import, and import is disabled again. UpdateCommands
            // has just enabled it while CodePackages was still filled.
            m_codePackages.Clear();
            m_failures.Clear();
            m_selectedPackages.Clear();

            OnPropertyChanged(m_duplicatePackageTitlesSelectedChangedArgs);
            ImportCodePackagesCommand.IsExecuteDisabled = true;
        }

        private void ImportCodePackage(KeyValuePair<string, CodePackage> codePackage)
        {
            // The cache entry is keyed by the source file path and stores the package title.
            m_codePackageCache.Add(codePackage.Key, codePackage.Value.Properties.Title);
            ProcessFiles(codePackage.Value);
        }

        // Handles the manifest data of the specified code package.
        private void ProcessFiles(CodePackage codePackage)
        {
            // folder gets a value only if a temp folder is created. successfulCreateTemp records
            // that a folder exists and must be removed at the end.
            string folder = string.Empty;
            bool successfulCreateTemp = false;

            // A temp folder is created only when there are PC files to write out.
            if (codePackage.Manifest.PCFiles.Any())
            {
                // Create temp folder
                successfulCreateTemp = FileExtensions.TryCreateTempFolder(out folder);

                if(successfulCreateTemp)
                {
                    foreach (PCFile codePackage_PCFile in codePackage.Manifest.PCFiles)
                    {
                        try
                        {
                            // Prepare file to disk
                            string packagePath = Path.Combine(folder, Path.GetFileName(codePackage_PCFile.Path));
                            // Each PC file is copied from its package stream into the temp folder,
                            // keeping only its file name.
                            using (Stream gZipStream = codePackage.GetPCFileStream(codePackage_PCFile))
                            using (FileStream fileStream = new FileStream(packagePath, FileMode.Create))
                            {
                                gZipStream.CopyTo(fileStream);
                            }

                            // Process file with verb
                            ProcessStartInfo processStartInfo = new ProcessStartInfo(packagePath);
                            // The verb comes from the manifest entry for this file.
                            processStartInfo.Verb = codePackage_PCFile.Verb;
                            processStartInfo.UseShellExecute = true;

                            try
                            {
                                // The process starts only if that verb is registered for the
                                // file's type. Otherwise the file is written and then deleted
                                // without being run.
                                if (processStartInfo.Verbs.Contains(processStartInfo.Verb))
                                {
                                    using (Process process = new Process() { StartInfo = processStartInfo })
                                    {
                                        if (process.Start())
                                        {
                                            // Waiting for exit keeps the temp file in place until
                                            // the process is done, since the finally block deletes
                                            // it next.
                                            process.WaitForExit();
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Clean up temp file
                                FileExtensions.TryDelete(packagePath);
                            }
                        }
                        catch (Exception ex) when (ex is ArgumentException   ||
                                                   ex is NotSupportedException ||
                                                   ex is IOException           ||
                                                   ex is ObjectDisposedException ||
                                                   ex is System.ComponentModel.Win32Exception)
                        {
                        }
                    }
                }
            }

            // Handle Metadata file
            if (codePackage.Manifest.MetadataFile != null)
            {
                // Create temp folder
                successfulCreateTemp = successfulCreateTemp || FileExtensions.TryCreateTempFolder(out folder);

                // The || reuses a temp folder already made for PC files and creates one only if
                // none exists yet.
                if (successfulCreateTemp)
                {
                    try
                    {
                        // Prepare file to disk
                        string metadataPath = Path.Combine(folder, Path.GetFileName(codePackage.Manifest.MetadataFile.Path));
                        // The metadata stream is written out only for the Ethernet code package
                        // type.
                        if (codePackage is Ethernet.CodeLoading.CodePackage)
                        {
                            using (Stream gZipStream = (codePackage as Ethernet.CodeLoading.CodePackage).GetMetadataFileStream())
                            using (FileStream fileStream = new FileStream(metadataPath, FileMode.Create))
                            {
                                gZipStream.CopyTo(fileStream);
                            }
                        }

                        // Process file with verb
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(metadataPath);
                        // The metadata file is always run with the fixed install verb, not a verb
                        // from the manifest.
                        processStartInfo.Verb = s_metadataFileVerb;
                        processStartInfo.UseShellExecute = true;

                        try
                        {
                            if (processStartInfo.Verbs.Contains(processStartInfo.Verb))
                            {
                                using (Process process = new Process() { StartInfo = processStartInfo })
                                {
                                    if (process.Start())
                                    {
                                        process.WaitForExit();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Clean up temp file
                            FileExtensions.TryDelete(metadataPath);
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException     ||
                                               ex is NotSupportedException ||
                                               ex is IOException           ||
                                               ex is ObjectDisposedException ||
                                               ex is System.ComponentModel.Win32Exception)
                    {
                    }
                }
            }

            // Clean up temp folder
            if (successfulCreateTemp)
            {
                // Runs last, after both the PC files and the metadata file have been handled.
                FileExtensions.TryDeleteFolder(folder);
            }
        }

        private void UpdateCommands(bool isLoadingOrImporting)
        {
            OpenFileSelectionDialogCommand.IsExecuteDisabled = isLoadingOrImporting;
            // Import stays disabled while busy or while no package is listed.
            ImportCodePackagesCommand.IsExecuteDisabled = isLoadingOrImporting || !m_codePackages.Any();
            AllowClose = !isLoadingOrImporting;
            // Each call clears ImportComplete, so starting a load or an import, and finishing one,
            // resets the completion state.
            ImportComplete = false;
        }
    }
}

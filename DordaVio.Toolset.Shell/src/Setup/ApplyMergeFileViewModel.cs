/*
 * Lets the user pick a merge file, checks it against the setup's metadata, and applies its merge
 * instructions to the setup. Picking a path, through the SelectMergeFile command or by setting
 * SelectedMergeFilePath, disposes any earlier MergeFile, loads the new one, copies its comment and
 * creation date, and then validates it. Validation stores one error under the
 * SelectedMergeFilePath key and turns the ApplyMergeFile command on or off to match. Applying
 * opens the setup, takes a comparison report before and after the merge, reports the result,
 * raises Close, and, when the merge changed something, offers a new version and the merge report
 * window. This instance owns the loaded MergeFile until Dispose; each apply disposes the setup and
 * comparison it opened.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using DordaVio.Toolset.FileHandling;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Shell.Setup.Comparison;
    using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
    using DordaVio.Toolset.ViewModels;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Input;
    // The framework's error interface, which WPF bindings read (not the setups' own copy of it).
    using INotifyDataErrorInfo = System.ComponentModel.INotifyDataErrorInfo;
    using DataErrorsChangedEventArgs = System.ComponentModel.DataErrorsChangedEventArgs;

    /// <summary>
    /// Provides a view model for applying a <see cref="MergeFile"/> to a setup.
    /// </summary>
    public class ApplyMergeFileViewModel : NotifyPropertyChangedBase, INotifyDataErrorInfo, IDisposable
    {
        #region Private Member Data

        private string m_comment;

        private DateTime m_creationDate;

        /// <summary>
        /// The loaded merge file for the current path. It is null when no path is set or loading
        /// failed. Each path change replaces it, and Dispose releases it.
        /// </summary>
        private MergeFile m_mergeFile;

        /// <summary>
        /// Validation compares the merge file's metadata name and major/minor version against this
        /// key.
        /// </summary>
        private readonly IMetadataKey m_metadataKey;

        private string m_selectedMergeFilePath;

        /// <summary>
        /// Each apply opens the setup again from this path, so no setup instance stays alive
        /// between applies.
        /// </summary>
        private readonly string m_setupFilePath;

        private readonly ISetupSectionViewModel m_setupSectionVM;

        private readonly ISetupComparisonDialogDisplayer m_comparisonDialogDisplayer;

        private readonly IFileDialogDisplayer m_fileDialogDisplayer;

        private readonly ISetupVersionControl m_setupVersionControl;

        private readonly IChangelogDialogDisplayer m_changelogDialogDisplayer;

        private readonly IStyledMessageBoxHelper m_messageBoxHelper;

        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;

        /// <summary>
        /// A successful load sets this to true. The first three validation failures set it back to
        /// false.
        /// </summary>
        private bool m_showCreationDate;

        /// <summary>
        /// These cached event args are reused, so raising a notification does not allocate.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_commentChangedEventArgs = new PropertyChangedEventArgs("Comment");

        private static readonly PropertyChangedEventArgs s_creationDateChangedEventArgs = new PropertyChangedEventArgs("CreationDate");

        private static readonly PropertyChangedEventArgs s_showCreationDateChangedEventArgs = new PropertyChangedEventArgs("ShowCreationDate");

        private static readonly PropertyChangedEventArgs s_selectedMergeFilePathPropertyChangedEventArgs = new PropertyChangedEventArgs("SelectedMergeFilePath");

        private static readonly PropertyChangedEventArgs s_hasErrorsChanged = new PropertyChangedEventArgs("HasErrors");

        /// <summary>
        /// Key used in m_errors. It matches the bound property's name, so the view shows the errors
        /// next to the path field.
        /// </summary>
        private const string s_selectedMergeFilePathPropertyName = "SelectedMergeFilePath";
        /// <summary>
        /// Error messages per property. HasErrors is true whenever any key is present, so
        /// RemoveErrors drops the whole key instead of leaving an empty list.
        /// </summary>
        private readonly Dictionary<string, List<string>> m_errors = new Dictionary<string, List<string>>();
        private const string s_source = "ApplyMergeFileViewModel";
        #endregion Private Member Data

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyMergeFileViewModel"/> class.
        /// </summary>
        /// <param name="setupName">Name of the setup as it appears in this application.</param>
        /// <param name="metadataKey">The key for the setup's metadata.</param>
        /// <param name="comparisonDialogDisplayer">A <see cref="ISetupComparisonDialogDisplayer"/>instance which can be used to display any required dialogs.</param>
        /// <param name="fileDialogDisplayer">A <see cref="IFileDialogDisplayer"/> instance which can be used to display any required dialogs.</param>
        /// <param name="setupVersionControl">A <see cref="ISetupVersionControl"/> instance which can be used to create any required new setup versions.</param>
        /// <param name="currentApplicationWrapper">An instance of <see cref="ICurrentApplicationWrapper"/> used to wrap access to the WPF current application.</param>
        /// <param name="setupSectionVM">The view model for the section that owns the setup.</param>
        /// <param name="setupFilePath">The file path of the setup that is to have the <see cref="MergeFile"/> applied to it.</param>
        /// <param name="messageBoxHelper">A <see cref="IStyledMessageBoxHelper"/> instance which can be used to display any required dialogs.</param>
        /// <param name="changelogDialogDisplayer">A <see cref="IChangelogDialogDisplayer"/> instance which can be used to display any required dialogs.</param>
        public ApplyMergeFileViewModel(string setupName, IMetadataKey metadataKey, ISetupSectionViewModel setupSectionVM, string setupFilePath, ISetupComparisonDialogDisplayer comparisonDialogDisplayer, IFileDialogDisplayer fileDialogDisplayer, ISetupVersionControl setupVersionControl, IChangelogDialogDisplayer changelogDialogDisplayer, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper)
        {
            // An empty name is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(setupName))
            {
                throw new ArgumentNullException("setupName");
            }

            if (metadataKey == null)
            {
                throw new ArgumentNullException("metadataKey");
            }

            if (setupSectionVM == null)
            {
                throw new ArgumentNullException("setupSectionVM");
            }

            if (string.IsNullOrEmpty(setupFilePath))
            {
                throw new ArgumentNullException("setupFilePath");
            }

            if (comparisonDialogDisplayer == null)
            {
                throw new ArgumentNullException("comparisonDialogDisplayer");
            }

            if (fileDialogDisplayer == null)
            {
                throw new ArgumentNullException("fileDialogDisplayer");
            }

            if (setupVersionControl == null)
            {
                throw new ArgumentNullException("setupVersionControl");
            }

            if (changelogDialogDisplayer == null)
            {
                throw new ArgumentNullException("changelogDialogDisplayer");
            }

            if (messageBoxHelper == null)
            {
                throw new ArgumentNullException("messageBoxHelper");
            }

            if (currentApplicationWrapper == null)
            {
                throw new ArgumentNullException("currentApplicationWrapper");
            }

            SetupName = setupName;
            m_metadataKey = metadataKey;
            m_setupFilePath = setupFilePath;

            m_setupSectionVM = setupSectionVM;
            m_comparisonDialogDisplayer = comparisonDialogDisplayer;
            m_fileDialogDisplayer = fileDialogDisplayer;
            m_setupVersionControl = setupVersionControl;
            m_changelogDialogDisplayer = changelogDialogDisplayer;
            m_messageBoxHelper = messageBoxHelper;
            m_currentApplicationWrapper = currentApplicationWrapper;

            SelectMergeFile = new ParameterlessCommand(OnSelectMergeFile);
            // Apply starts disabled. It must be created before ValidateMergeFile runs, because
            // validation sets its IsExecuteDisabled flag.
            ApplyMergeFile = new ParameterlessCommand(OnApplyMergeFile) { IsExecuteDisabled = true };

            // No path is set yet, so this records the "no merge file selected" error and Apply
            // stays disabled.
            ValidateMergeFile();
        }

        #endregion Constructors

        #region IDisposable Interface

        /// <summary>
        /// Releases all of the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup already ran here, so no finalizer needs to repeat it.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all of the managed resources used by this instance.
        /// </summary>
        /// <param name="disposing">A value indicating whether managed resources should be released.</param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Null when nothing was ever loaded or the last load failed.
                if (m_mergeFile != null)
                {
                    m_mergeFile.Dispose();
                }
            }
        }

        #endregion IDisposable Interface

        #region Public Properties

        /// <summary>
        /// Owner window passed to the file dialog opened by OnSelectMergeFile.
        /// </summary>
        internal Window Window { get; set; }

        /// <summary>
        /// Gets the name of the setup as used in this application.
        /// </summary>
        public string SetupName { get; private set; }

        /// <summary>
        /// Gets the command used to open a file dialog and get the user to select a merge file to apply to the setup.
        /// </summary>
        public ParameterlessCommand SelectMergeFile { get; private set; }

        /// <summary>
        /// Gets the command used to apply the selected merge file to the setup.
        /// </summary>
        public ParameterlessCommand ApplyMergeFile { get; private set; }

        /// <summary>
        /// Gets or sets the file path of the selected merge file.
        /// </summary>
        public string SelectedMergeFilePath
        {
            get
            {
                return m_selectedMergeFilePath;
            }

            set
            {
                // Setting the same path again does nothing, so the file is not reloaded and errors
                // are not revalidated.
                if (m_selectedMergeFilePath != value)
                {
                    m_selectedMergeFilePath = value;

                    // Releases the previous merge file before loading a new one. If the new load
                    // fails, m_mergeFile stays null instead of pointing at the old file.
                    if (m_mergeFile != null)
                    {
                        m_mergeFile.Dispose();
                        m_mergeFile = null;
                    }

                    // Only ArgumentNullException and IOException are caught here. Any other
                    // exception leaves the setter after the finally block has validated, and no
                    // SelectedMergeFilePath change is raised.
                    try
                    {
                        // The wait cursor lasts only while the merge file is loaded and read.
                        using (new OverrideCursor(Cursors.Wait))
                        {
                            m_mergeFile = new MergeFile(SelectedMergeFilePath);
                            // When loading fails, these two lines are skipped, so Comment and
                            // CreationDate keep their values from any earlier file.
                            Comment = m_mergeFile.Comment;
                            CreationDate = m_mergeFile.CreationDate;
                            ShowCreationDate = true;
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        // The error dialog includes the exception message, and the exception is
                        // logged under this class's source name.
                        m_comparisonDialogDisplayer.ShowError(string.Format(CultureInfo.CurrentCulture, SetupResources.Error_FailedToOpenMergeFile, ex.Message), ApplicationDetails.FullApplicationTitle);
                        DordaVio.Diagnostics.Log.Add(s_source, ex);
                    }
                    catch (IOException ex)
                    {
                        m_comparisonDialogDisplayer.ShowError(string.Format(CultureInfo.CurrentCulture, SetupResources.Error_FailedToOpenMergeFile, ex.Message), ApplicationDetails.FullApplicationTitle);
                        DordaVio.Diagnostics.Log.Add(s_source, ex);
                    }
                    finally
                    {
                        // Runs whether or not loading succeeded. After a failed load of an
                        // existing file, m_mergeFile is null, so validation records the
                        // failed-to-open error and disables Apply.
                        ValidateMergeFile();
                    }

                    // Raised after validation, so listeners see the new path together with its
                    // error state.
                    OnPropertyChanged(s_selectedMergeFilePathPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the comment associated with the selected merge file.
        /// </summary>
        public string Comment
        {
            get
            {
                return m_comment;
            }

            private set
            {
                if (m_comment != value)
                {
                    m_comment = value;
                    OnPropertyChanged(s_commentChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the creation date of the selected merge file.
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                return m_creationDate;
            }

            private set
            {
                if (m_creationDate != value)
                {
                    m_creationDate = value;
                    OnPropertyChanged(s_creationDateChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the selected merge file's creation date should be shown.
        /// </summary>
        public bool ShowCreationDate
        {
            get
            {
                return m_showCreationDate;
            }

            private set
            {
                if (m_showCreationDate != value)
                {
                    m_showCreationDate = value;
                    OnPropertyChanged(s_showCreationDateChangedEventArgs);
                }
            }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Called when the close event should be raised.
        /// </summary>
        private void OnClose()
        {
            if (Close != null)
            {
                Close(this, EventArgs.Empty);
            }
        }

        public event EventHandler Close;

        /// <summary>
        /// Called when the file dialog that allows the user to select a merge file should be displayed.
        /// </summary>
        private void OnSelectMergeFile()
        {
            string mergeFileName;
            if (m_fileDialogDisplayer.Open(SetupResources.SelectMergeFileTitle, SetupComparisonResources.MergeFilter, MergeFile.MergeFilesDirectory, Window, out mergeFileName) == System.Windows.Forms.DialogResult.OK)
            {
                SelectedMergeFilePath = mergeFileName;
            }
        }

        /// <summary>
        /// Validates the merge file selected.
        /// </summary>
        private void ValidateMergeFile()
        {
            // Clears the earlier result first. The checks below are exclusive, so the key holds at
            // most one message.
            RemoveErrors(s_selectedMergeFilePathPropertyName);

            if (string.IsNullOrEmpty(m_selectedMergeFilePath))
            {
                AddError(s_selectedMergeFilePathPropertyName, SetupResources.Error_NoMergeFileSelected);
                ShowCreationDate = false;
            }
            else if (!File.Exists(m_selectedMergeFilePath))
            {
                // The path names a file that is not on disk. This is checked before the null merge
                // file test, so a missing file reports this error instead of the failed-to-open
                // one.
                AddError(s_selectedMergeFilePathPropertyName, SetupResources.Error_SelectedMergeFileDoesNotExist);
                ShowCreationDate = false;
            }
            else if (m_mergeFile == null)
            {
                // The file exists but loading it failed in the setter, so no MergeFile was kept.
                AddError(s_selectedMergeFilePathPropertyName, string.Format(CultureInfo.CurrentCulture, SetupResources.Error_FailedToOpenMergeFile, m_selectedMergeFilePath));
                ShowCreationDate = false;
            }
            else if (m_metadataKey.MetadataName != m_mergeFile.MetadataName ||
                m_metadataKey.MetadataVersion.Major < m_mergeFile.MetadataMajorVersion ||
                (m_metadataKey.MetadataVersion.Major == m_mergeFile.MetadataMajorVersion &&
                m_metadataKey.MetadataVersion.Minor < m_mergeFile.MetadataMinorVersion))
            {
                // Incompatible when the metadata names differ or the merge file needs a newer
                // version. For a setup at 2.3: merge 2.4 fails (3 < 4), merge 3.0 fails (2 < 3),
                // merge 1.9 and 2.3 pass. ShowCreationDate stays true in this case.
                AddError(s_selectedMergeFilePathPropertyName,
                    string.Format(CultureInfo.CurrentCulture, SetupResources.Error_MergeFileIncompatible, SetupName, m_metadataKey.MetadataName, m_metadataKey.MetadataVersion.Major, m_metadataKey.MetadataVersion.Minor, m_mergeFile.MetadataName, m_mergeFile.MetadataMajorVersion, m_mergeFile.MetadataMinorVersion));
            }

            // Only this key is ever used, so any error here disables Apply.
            ApplyMergeFile.IsExecuteDisabled = HasErrors;
        }

        /// <summary>
        /// Called when the command that performs the merge should be executed.
        /// </summary>
        private void OnApplyMergeFile()
        {
            // Declared before the try so the finally block can dispose whatever was created before
            // a failure.
            IOuterSetupViewModel setup = null;
            MergeReportViewModel mergeReportVM = null;
            MergeResult mergeResult;
            SetupComparisonProperties comparisonReportPostMerge = null;
            ISetupComparisonViewModel mergeComparison = null;

            try
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    setup = m_setupSectionVM.OpenSetup(m_setupFilePath, false, false, true);

                    // Snapshot of the setup before the merge, titled with the pre-merge format,
                    // for comparison with the result.
                    DordaVio.Toolset.Shell.Setup.Comparison.ViewModels.SetupComparisonProperties comparisonReportPreMerge = new SetupComparisonProperties(
                        setup.GenerateComparisonReport(),
                        string.Format(CultureInfo.CurrentCulture, SetupResources.PreMergeSetupTitle, setup.Title),
                        setup.Version,
                        setup.ManufacturerVersion,
                        setup.FilePath,
                        setup.IsReadOnly);
                    
                    // Uses the loaded merge file. Validation clears Apply's disabled flag only
                    // when m_mergeFile is loaded and compatible.
                    mergeResult = setup.Merge(m_mergeFile.MergeInstructions);
                    switch (mergeResult)
                    {
                        case MergeResult.Succeeded:
                        case MergeResult.PartiallySucceeded:
                            // Second snapshot, taken only when the merge at least partly worked,
                            // which gives the other side of the comparison.
                            comparisonReportPostMerge = new SetupComparisonProperties(
                                setup.GenerateComparisonReport(),
                                setup.Title,
                                setup.Version,
                                setup.ManufacturerVersion,
                                setup.FilePath,
                                setup.IsReadOnly);

                            // The comparison is disposed in the finally block, whatever the
                            // outcome.
                            mergeComparison = m_setupSectionVM.GenerateMergeReportComparison(comparisonReportPreMerge, comparisonReportPostMerge);
                            {
                                // The report view model is only built when the merge changed
                                // something. Later code reads a null mergeReportVM as "no
                                // changes".
                                if (mergeComparison.HasDifferences)
                                {
                                    mergeReportVM = new MergeReportViewModel(m_setupSectionVM.SetupRepository, setup, mergeComparison);
                                }
                            }

                            break;
                        case MergeResult.Failed:
                            // A failed merge builds no report, so mergeReportVM stays null and
                            // only the error message below appears.
                            break;
                        default:
                            // Any other MergeResult value throws. The finally block still disposes
                            // the setup.
                            throw new UnexpectedEnumValueException("mergeResult", (int)mergeResult, typeof(MergeResult));
                    }
                }
                // This switch runs after the wait cursor is gone, so the messages appear with the
                // normal cursor.
                switch (mergeResult)
                {
                    case MergeResult.Succeeded:
                        // Success with differences shows no message here, because the report
                        // window below is the feedback.
                        if (mergeReportVM == null)
                        {
                            m_comparisonDialogDisplayer.ShowInformation(SetupResources.Information_MergeFileApplicationNoChanges, ApplicationDetails.FullApplicationTitle);
                            DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Information, s_source, SetupResources.Information_MergeFileApplicationNoChanges);
                        }
                        break;
                    case MergeResult.PartiallySucceeded:
                        // The partial-success warning is shown even when a merge report window
                        // follows.
                        m_comparisonDialogDisplayer.ShowWarning(SetupResources.Warning_MergeFileApplicationPartialSuccess, ApplicationDetails.FullApplicationTitle);
                        DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Warning, s_source, SetupResources.Warning_MergeFileApplicationPartialSuccess);
                        
                        break;
                    case MergeResult.Failed:
                        m_comparisonDialogDisplayer.ShowError(SetupResources.Error_ApplyMergeFileFailure, ApplicationDetails.FullApplicationTitle);
                        DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_source, SetupResources.Error_ApplyMergeFileFailure);
                        break;
                    default:
                        throw new UnexpectedEnumValueException("mergeResult", (int)mergeResult, typeof(MergeResult));
                }

                // The dialog is closed before the version and report dialogs open. A failed merge
                // ends here.
                OnClose();
                
                if (mergeReportVM != null)
                {
                    bool createNewVersion = false;

                    bool generateMergeReport = false;

                    CreateMergedSetupVersionViewModel newVersionVM = null;

                    // When the setup keeps version history, the user first decides on a new
                    // version, and the report window opens only if they accept. Without history,
                    // the report window opens straight away.
                    if (comparisonReportPostMerge.HasVersionHistory)
                    {
                        newVersionVM = new CreateMergedSetupVersionViewModel(m_setupVersionControl, m_mergeFile.Changelog, comparisonReportPostMerge, setup, m_changelogDialogDisplayer, m_messageBoxHelper, m_currentApplicationWrapper);
                        createNewVersion = m_comparisonDialogDisplayer.ShowCreateMergedSetupVersionDialog(newVersionVM) == true;
                        
                        if (createNewVersion)
                        {
                            generateMergeReport = m_comparisonDialogDisplayer.ShowMergeReportWindow(mergeReportVM) == true;
                        }
                    }
                    else
                    {
                        generateMergeReport = m_comparisonDialogDisplayer.ShowMergeReportWindow(mergeReportVM) == true;
                    }

                    // The version is created only after the user accepts both dialogs. Without
                    // version history, createNewVersion stays false and no version is made.
                    if (generateMergeReport && createNewVersion)
                    {
                        newVersionVM.CreateVersion();
                    }

                    // Null when the setup had no version history, so there is nothing to dispose.
                    if (newVersionVM != null)
                    {
                        newVersionVM.Dispose();
                    }
                }
            }
            finally
            {
                // Runs on success, failure and exceptions. The comparison is disposed before the
                // setup it was built from.
                if (mergeComparison != null)
                {
                    mergeComparison.Dispose();
                }

                if (setup != null)
                {
                    setup.Dispose();
                }
            }
        }

        #endregion Private Methods

        #region INotifyDataErrorInfo Interface

        /// <summary>
        /// Occurs when the validation errors have changed for a property or for the entire object.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// An empty or null name returns an empty sequence, so object-level errors are never
        /// reported. For a known key, the stored list itself is returned.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            IEnumerable errors = null;

            if (string.IsNullOrEmpty(propertyName) || !m_errors.ContainsKey(propertyName))
            {
                errors = Enumerable.Empty<string>();
            }
            else
            {
                errors = m_errors[propertyName];
            }

            return errors;
        }

        /// <summary>
        /// True when any property has at least one recorded error.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return m_errors.Any();
            }
        }

        /// <summary>
        /// Duplicate messages are ignored. A new message goes to the front of the list, and
        /// ErrorsChanged is raised only when a message is actually added.
        /// </summary>
        private void AddError(string propertyName, string error)
        {
            if (!m_errors.ContainsKey(propertyName))
            {
                m_errors[propertyName] = new List<string>();
            }

            if (!m_errors[propertyName].Contains(error))
            {
                m_errors[propertyName].Insert(0, error);
                RaiseErrorsChanged(propertyName);
            }
        }

        /// <summary>
        /// Removes every message for the property at once, and raises ErrorsChanged only if there
        /// was something to remove.
        /// </summary>
        private void RemoveErrors(string propertyName)
        {
            if (m_errors.ContainsKey(propertyName))
            {
                m_errors.Remove(propertyName);
                RaiseErrorsChanged(propertyName);
            }
        }

        /// <summary>
        /// Also raises a HasErrors property change, so bindings on HasErrors refresh along with the
        /// per-property errors.
        /// </summary>
        protected void RaiseErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
            {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }

            OnPropertyChanged(s_hasErrorsChanged);
        }

        #endregion INotifyDataErrorInfo Interface

    }
}

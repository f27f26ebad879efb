/*
 * Backs the "Version Control" side menu page of a setup. It shows the next version and
 * manufacturer version that an increment would produce, and runs the two increment commands
 * against the setup's version service. Both commands are blocked while the setup is read-only or
 * has unsaved changes, and the manufacturer command also needs the protection code to match the
 * license. Events from the unsaved-changes and version services re-query command state and refresh
 * the bound version properties. Dispose detaches those handlers and disposes the changelog child.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Windows;
    using Qualefen.UI;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Interfaces;
    using DordaVio.Toolset.ViewModels;

    public sealed class VersionControlViewModel : DisposableNotifyPropertyChangedBase, IVersionControlViewModel, ISideMenuItemViewModel
    {
        /// <summary>
        /// Source name passed to FileExceptionReporting when an increment fails with a file error.
        /// </summary>
        private const string s_logSource = "VersionControlViewModel";

        // Services
        private readonly IUnsavedChanges m_setupUnsavedChanges;
        private readonly ISetupVersion m_setupVersion;
        private readonly ISetupVersionControl m_setupVersionControl;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;
        // Child
        private ChangelogViewModel m_changelog;

        private readonly string m_setupName;
        private readonly bool m_isReadOnly;

        public VersionControlViewModel(string setupName, bool protectionCodeMatchesLicense, bool isLocked, IUnsavedChanges setupUnsavedChanges, ISetupVersion setupVersion, ISetupVersionControl setupVersionControl, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper, IChangelogDialogDisplayer changelogDialogDisplayer, bool isReadOnly)
        {
            // An empty name is rejected with ArgumentNullException, just like null.
            if (string.IsNullOrEmpty(setupName))
            {
                throw new ArgumentNullException("setupName");
            }
            if (setupUnsavedChanges == null)
            {
                throw new ArgumentNullException("setupUnsavedChanges");
            }
            if (setupVersion == null)
            {
                throw new ArgumentNullException("setupVersion");
            }
            if (setupVersionControl == null)
            {
                throw new ArgumentNullException("setupVersionControl");
            }
            if (messageBoxHelper == null)
            {
                throw new ArgumentNullException("messageBoxHelper");
            }
            if (currentApplicationWrapper == null)
            {
                throw new ArgumentNullException("currentApplicationWrapper");
            }

            m_setupUnsavedChanges = setupUnsavedChanges;
            m_setupVersion = setupVersion;
            m_setupVersionControl = setupVersionControl;
            m_messageBoxHelper = messageBoxHelper;
            m_currentApplicationWrapper = currentApplicationWrapper;

            m_setupName = setupName;
            m_isReadOnly = isReadOnly;
            m_changelog = new ChangelogViewModel(protectionCodeMatchesLicense, isLocked, setupVersion.Changelog, changelogDialogDisplayer);
            // A protection code that matches the license is what allows editing the manufacturer
            // version, and it also decides whether the public changelog help text is shown.
            this.CanEditManufacturerVersion = protectionCodeMatchesLicense;

            this.IncrementVersionCommand = new SimpleCommand(this.OnIncrementVersion, this.CanIncrementVersion);
            this.IncrementManufacturerVersionCommand = new SimpleCommand(this.OnIncrementManufacturerVersion, this.CanIncrementManufacturerVersion);

            // Handlers are attached only after both commands exist, because
            // m_setup_HasUnsavedChangesChanged calls RaiseCanExecuteChanged on them.
            m_setupUnsavedChanges.HasUnsavedChangesChanged += this.m_setup_HasUnsavedChangesChanged;
            m_setupVersion.VersionChanged += this.m_setupVersion_VersionChanged;
            m_setupVersion.ManufacturerVersionChanged += this.m_setupVersion_ManufacturerVersionChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nulling the field after disposal keeps a second Dispose from disposing the
                // changelog again.
                if (m_changelog != null)
                {
                    m_changelog.Dispose();
                    m_changelog = null;
                }
                // Detaching stops the services from holding a reference to this view model and
                // calling its handlers after disposal.
                m_setupUnsavedChanges.HasUnsavedChangesChanged -= this.m_setup_HasUnsavedChangesChanged;
                m_setupVersion.VersionChanged -= this.m_setupVersion_VersionChanged;
                m_setupVersion.ManufacturerVersionChanged -= this.m_setupVersion_ManufacturerVersionChanged;
            }
        }

        public int Version
        {
            // Shows the number the next increment will produce. For example, a stored version of 4
            // reads as 5.
            get { return m_setupVersion.Version + 1; }
        }

        public int ManufacturerVersion
        {
            // Only offers the next number when the manufacturer version may be edited. For
            // example, a stored 2 reads as 3 when editable and stays 2 otherwise.
            get { return this.CanEditManufacturerVersion ? m_setupVersion.ManufacturerVersion + 1 : m_setupVersion.ManufacturerVersion; }
        }

        public bool CanEditManufacturerVersion { get; private set; }

        public IChangelogViewModel Changelog
        {
            get { return m_changelog; }
        }

        public string Name
        {
            get { return "Version Control"; }
        }

        public bool Display
        {
            get { return true; }
        }

        public string VersionHelpText
        {
            // Pairs the stored version with the proposed one, for example 4 and 5.
            get { return string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControl_HelpText, m_setupVersion.Version, this.Version); }
        }

        public string ManufacturerVersionHelpText
        {
            get { return string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControl_HelpText, m_setupVersion.ManufacturerVersion, this.ManufacturerVersion); }
        }

        public string ManufacturerChangelogHelpText
        {
            get { return SetupResources.ManufacturerChangelogHelpText; }
        }

        public string ManufacturerPublicChangelogHelpText
        {
            get { return this.CanEditManufacturerVersion ? SetupResources.PublicManufacturerChangelogHelpText : string.Empty; }
        }

        /// <summary>
        /// Joins the two numbers with a hyphen and drops either part that is zero or negative. For
        /// example, (3, 2) gives "3-2", (3, 0) gives "3", (0, 2) gives "2" and (0, 0) gives an
        /// empty string.
        /// </summary>
        public static string GetDisplayVersion(int version, int manufacturerVersion)
        {
            string display = string.Empty;
            if (version > 0)
            {
                display = version.ToString();
            }

            if (manufacturerVersion > 0)
            {
                display += (version > 0) ? string.Format("-{0}", manufacturerVersion) : manufacturerVersion.ToString();
            }

            return display;
        }

        #region IncrementVersionCommand
        public SimpleCommand IncrementVersionCommand { get; private set; }
        /// <summary>
        /// Both conditions read live state, so the command must be re-queried whenever unsaved
        /// changes toggle. m_setup_HasUnsavedChangesChanged does that.
        /// </summary>
        private bool CanIncrementVersion()
        {
            return (!m_isReadOnly && !m_setupUnsavedChanges.HasUnsavedChanges);
        }

        private void OnIncrementVersion()
        {
            bool overwrite;

            // Re-checks the guard inside the handler, so a direct execute while read-only or with
            // unsaved changes does nothing.
            if (CanIncrementVersion())
            {
                try
                {
                    overwrite = true;
                    // The existence check uses the proposed next numbers, so it asks whether the
                    // version about to be created is already stored. Only a Yes answer overwrites;
                    // No and Cancel both leave the version unchanged.
                    if (m_setupVersionControl.VersionExists(m_setupName, this.ManufacturerVersion, this.Version))
                    {
                        var question = string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControlViewModel_ConfirmOverwriteVersionMessage, this.Version);
                        var title = SetupResources.VersionControlViewModel_ConfirmOverwriteVersionCaption;
                        var response = m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow, question, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        overwrite = response == MessageBoxResult.Yes;
                    }

                    if (overwrite)
                    {
                        m_setupVersion.IncrementVersion();
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only IO and access errors are caught and reported. Any other exception
                    // propagates to the caller.
                    FileExceptionReporting.LogExceptionAndShowMessage(VersionControlViewModel.s_logSource, exception, SetupResources.ErrorWhen_IncrementingVersion);
                }
            }
        }
        #endregion

        #region IncrementManufacturerVersionCommand
        public SimpleCommand IncrementManufacturerVersionCommand { get; private set; }
        private bool CanIncrementManufacturerVersion()
        {
            // Same as CanIncrementVersion plus the license-match flag, so this command stays
            // disabled for a setup whose protection code does not match.
            return !m_isReadOnly && !m_setupUnsavedChanges.HasUnsavedChanges && this.CanEditManufacturerVersion;
        }
        private void OnIncrementManufacturerVersion()
        {
            bool overwrite;
            if (CanIncrementManufacturerVersion())
            {
                try
                {
                    overwrite = true;
                    // The lookup takes both proposed numbers. With a stored version of 4 and a
                    // manufacturer version of 2, it checks manufacturer 3 paired with version 5
                    // for this setup name.
                    if (m_setupVersionControl.VersionExists(m_setupName, this.ManufacturerVersion, this.Version))
                    {
                        var question = string.Format(CultureInfo.CurrentCulture, SetupResources.VersionControlViewModel_ConfirmOverwriteVersionMessage, this.ManufacturerVersion);
                        var title = SetupResources.VersionControlViewModel_ConfirmOverwriteVersionCaption;
                        var response = m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow, question, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        overwrite = (response == MessageBoxResult.Yes);
                    }

                    if (overwrite)
                    {
                        m_setupVersion.IncrementManufacturerVersion();
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    FileExceptionReporting.LogExceptionAndShowMessage(VersionControlViewModel.s_logSource, exception, SetupResources.ErrorWhen_IncrementingManufacturerVersion);
                }
            }
        }
        #endregion

        private void m_setup_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            // Both command guards read HasUnsavedChanges, so bound controls must re-query them
            // whenever it changes.
            this.IncrementVersionCommand.RaiseCanExecuteChanged();
            this.IncrementManufacturerVersionCommand.RaiseCanExecuteChanged();
        }

        private void m_setupVersion_VersionChanged(object sender, EventArgs e)
        {
            // Version and VersionHelpText both derive from the stored version, so both are
            // re-raised.
            this.OnPropertyChanged("Version");
            this.OnPropertyChanged("VersionHelpText");
        }

        private void m_setupVersion_ManufacturerVersionChanged(object sender, EventArgs e)
        {
            // ManufacturerVersion and its help text both derive from the stored manufacturer
            // version, so both are re-raised.
            this.OnPropertyChanged("ManufacturerVersion");
            this.OnPropertyChanged("ManufacturerVersionHelpText");
        }
    }
}

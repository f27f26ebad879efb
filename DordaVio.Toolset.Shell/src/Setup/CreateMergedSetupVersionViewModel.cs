using System;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using DordaVio.Toolset.ViewModels;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// View model for creating a new version of a setup a merge file has just been applied to: the version is
    /// described by the merge file's changelog.
    /// </summary>
    internal sealed class CreateMergedSetupVersionViewModel : DisposableNotifyPropertyChangedBase, ICreateSetupVersionViewModel
    {
        private VersionControlViewModel m_versionControlViewModel;
        private ISetupVersion m_setupVersion;
        private string m_description;

        public CreateMergedSetupVersionViewModel(ISetupVersionControl setupVersionControl, ISetupChangelog mergeChangelog, SetupComparisonProperties mergedSetupProperties,
            IOuterSetupViewModel setup, IChangelogDialogDisplayer dialogDisplayer, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper)
        {
            if (setupVersionControl == null)
                throw new ArgumentNullException(nameof(setupVersionControl));
            if (mergedSetupProperties == null)
                throw new ArgumentNullException(nameof(mergedSetupProperties));
            if (setup == null)
                throw new ArgumentNullException(nameof(setup));

            bool hasProtectionCodes = mergedSetupProperties.IsLocked || mergedSetupProperties.IsLockableAndUnlocked;
            m_setupVersion = setupVersionControl.GetVersion(mergedSetupProperties.FilePath, setup, mergedSetupProperties.IsLocked, hasProtectionCodes);
            m_versionControlViewModel = new VersionControlViewModel(mergedSetupProperties.Name, hasProtectionCodes, mergedSetupProperties.IsLocked, setup, m_setupVersion,
                setupVersionControl, messageBoxHelper, currentApplicationWrapper, dialogDisplayer, mergedSetupProperties.IsReadOnly);

            // The description lists what the merge file's changelog says of its changes.
            Description = mergeChangelog == null
                ? string.Empty
                : string.Join(Environment.NewLine, mergeChangelog.ManufacturerLog.Select(entry => entry.ToString())
                    .Concat(mergeChangelog.UserLog.Select(entry => entry.ToString())));

            Create = new SimpleCommand(OnCreate, () => !mergedSetupProperties.IsReadOnly);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_versionControlViewModel != null)
                {
                    m_versionControlViewModel.Dispose();
                    m_versionControlViewModel = null;
                }

                if (m_setupVersion != null)
                {
                    (m_setupVersion as IDisposable)?.Dispose();
                    m_setupVersion = null;
                }
            }
        }

        public string Description
        {
            get { return m_description; }
            set
            {
                if (m_description != value)
                {
                    m_description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        public IVersionControlViewModel VersionControl => m_versionControlViewModel;

        public IChangelogViewModel Changelog => m_versionControlViewModel.Changelog;

        public SimpleCommand Create { get; }

        public event EventHandler Created;

        /// <summary>
        /// Creates the new version: the manufacturer version when it can be edited, else the user version.
        /// </summary>
        public void CreateVersion()
        {
            if (m_versionControlViewModel.CanEditManufacturerVersion)
            {
                m_versionControlViewModel.IncrementManufacturerVersionCommand.Execute(null);
            }
            else
            {
                m_versionControlViewModel.IncrementVersionCommand.Execute(null);
            }
        }

        private void OnCreate()
        {
            CreateVersion();
            Created?.Invoke(this, EventArgs.Empty);
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view-model for choosing from an available selection of build configurations to upgrade or downgrade to.
    /// </summary>
    public class UpgradeViewModel
    {
        private readonly Action m_success, m_cancel;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;

        internal UpgradeViewModel(IMetadataCache metadataCache, string setupFilePath, bool onQualefenDomain,
            Action success, Action cancel, ICurrentApplicationWrapper currentApplicationWrapper, IStyledMessageBoxHelper messageBoxHelper)
        {
            if (metadataCache == null) { throw new ArgumentNullException("metadataCache"); }
            // An empty path is rejected in the same way as null, since the package has to be
            // opened to read its key and history.
            if (string.IsNullOrEmpty(setupFilePath)) { throw new ArgumentNullException("setupFilePath"); }
            if (success == null) { throw new ArgumentNullException("success"); }
            if (cancel == null) { throw new ArgumentNullException("cancel"); }
            if (currentApplicationWrapper == null) { throw new ArgumentNullException("currentApplicationWrapper"); }
            if (messageBoxHelper == null) { throw new ArgumentNullException("messageBoxHelper"); }

            m_success = success;
            m_cancel = cancel;
            m_currentApplicationWrapper = currentApplicationWrapper;
            m_messageBoxHelper = messageBoxHelper;

            OnQualefenDomain = onQualefenDomain;

            this.UpgradeCommand = new ParameterlessCommand(Upgrade);
            this.DowngradeCommand = new ParameterlessCommand(Downgrade);
            this.CancelCommand = new ParameterlessCommand(Cancel);

            MetadataKey currentKey;
            using (var pkgReader = MetadataPackage.OpenRead(setupFilePath))
            {
                this.UpgradeHistory = pkgReader.UpgradeHistory;
                currentKey = pkgReader.MetadataKey;
            }
            // Only keys with the same metafile name as the current setup are candidates; they are
            // grouped by major.minor version, for example 2.3.1 and 2.3.4 fall into one group.
            var availableMetadataKeys = ((IEnumerateCachedMetadataKeys)metadataCache).GetCachedMetadataKeys()
                .Where(key => key.MetafileName == currentKey.MetafileName)
                .GroupBy(key => new { key.AssemblyVersion.Major, key.AssemblyVersion.Minor }); // Only to the major.minor level for version based ordering of available upgrade/downgrade targets.

            var metadataChoices = new List<UpgradeMetadataKeyViewModel>();
            foreach (var group in availableMetadataKeys)
            {
                // Each group offers only its newest build, so in that example only 2.3.4 would be
                // listed.
                var latestMetadataKey = group.OrderBy(x => x.AssemblyVersion).Last();
                var minimumToolsetVersion = ((IMetadataCompatibility)metadataCache).GetMinimumToolsetVersion(latestMetadataKey);
                metadataChoices.Add(new UpgradeMetadataKeyViewModel(currentKey, latestMetadataKey, minimumToolsetVersion, OnQualefenDomain));
            }
            this.MetadataChoices = CollectionViewSource.GetDefaultView(metadataChoices);
            // The list is sorted newest first and the first item is made current, so the highest
            // available version starts out selected.
            this.MetadataChoices.SortDescriptions.Add(new SortDescription("MetadataVersion", ListSortDirection.Descending));
            this.MetadataChoices.MoveCurrentToFirst();
            // The handler is attached after the initial selection, so the command states are set
            // once by the explicit call below.
            this.MetadataChoices.CurrentChanged += new EventHandler(_metadataChoices_CurrentChanged);
            this.UpdateCommandsCanExecute();
        }

        /// <summary>
        /// The collection of available build configurations to upgrade / downgrade to.
        /// </summary>
        public ICollectionView MetadataChoices { get; private set; }

        /// <summary>
        /// Command to commence an upgrade operation with the selected setup package as the upgrade target.
        /// </summary>
        public ParameterlessCommand UpgradeCommand { get; private set; }

        /// <summary>
        /// Command to commence a downgrade operation with the selected setup package as the downgrade target.
        /// </summary>
        public ParameterlessCommand DowngradeCommand { get; private set; }

        /// <summary>
        /// Command to cancel the selection of available build configurations to upgrade / downgrade to.
        /// </summary>
        public ParameterlessCommand CancelCommand { get; private set; }

        /// <summary>
        /// True if the current Toolset is running on the Qualefen Domain, and downgrades are allowed.
        /// </summary>
        public bool OnQualefenDomain { get; private set; }

        /// <summary>
        /// User-friendly upgrade description, to be included toward the top of the selection dialog box.
        /// </summary>
        public string UpgradeHistory { get; private set; }

        /// <summary>
        /// The selected metadata key to upgrade/downgrade to.
        /// </summary>
        public UpgradeMetadataKeyViewModel TargetMetadata { get; private set; }

        private void Upgrade()
        {
            if (MessageBoxResult.OK == m_messageBoxHelper.Show(
                    m_currentApplicationWrapper.MainWindow, SetupResources.UpgradeSetupWindow_ConfirmUpgrade,
                    ApplicationDetails.FullApplicationTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question,
                    MessageBoxResult.Cancel))
            {
                // The selection is read only after the user confirms, so cancelling the prompt
                // leaves TargetMetadata unchanged.
                TargetMetadata = (UpgradeMetadataKeyViewModel)MetadataChoices.CurrentItem;
                m_success();
            }
        }

        private void Downgrade()
        {
            // Downgrades are allowed only on the Qualefen domain; this guards against the command
            // being run when it should have stayed disabled.
            if (!OnQualefenDomain)
            {
                throw new InvalidOperationException();
            }

            if (MessageBoxResult.OK == m_messageBoxHelper.Show(
                    m_currentApplicationWrapper.MainWindow, SetupResources.UpgradeSetupWindow_ConfirmDowngrade,
                    ApplicationDetails.FullApplicationTitle, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation,
                    MessageBoxResult.Cancel))
            {
                TargetMetadata = (UpgradeMetadataKeyViewModel)MetadataChoices.CurrentItem;
                m_success();
            }
        }

        private void Cancel()
        {
            m_cancel();
        }

        void _metadataChoices_CurrentChanged(object sender, EventArgs e)
        {
            UpdateCommandsCanExecute();
        }

        private void UpdateCommandsCanExecute()
        {
            var upgradeEnabled = false;
            var downgradeEnabled = false;
            // With no current item, for example when no cached key matches the metafile, both
            // commands are disabled.
            var currentMetadataViewModel = (UpgradeMetadataKeyViewModel)MetadataChoices.CurrentItem;
            if (currentMetadataViewModel != null)
            {
                upgradeEnabled = currentMetadataViewModel.IsUpgrade;
                // A downgrade choice can only be enabled on the Qualefen domain.
                downgradeEnabled = (OnQualefenDomain && currentMetadataViewModel.IsDowngrade);
            }
            this.UpgradeCommand.IsExecuteDisabled = !upgradeEnabled;
            this.DowngradeCommand.IsExecuteDisabled = !downgradeEnabled;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Setups.Backup;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Offers two outcomes for one backed-up setup: restore it, or delete the backup after
    /// confirmation.
    /// </summary>
    public sealed class SetupRestoreViewModel : ISetupRestoreViewModel
    {
        private readonly ISetupRestore m_setupRestore;
        private readonly string m_setupFilePath;
        private readonly string m_backupFilePath;
        private readonly ISetupRepositoryViewModel m_repository;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;

        internal SetupRestoreViewModel(ISetupRestore setupRestore, string setupFilePath, string backupFilePath, ISetupRepositoryViewModel repository, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplicationWrapper)
        {
            m_setupRestore = setupRestore;
            m_setupFilePath = setupFilePath;
            m_backupFilePath = backupFilePath;
            m_repository = repository;
            m_messageBoxHelper = messageBoxHelper;
            m_currentApplicationWrapper = currentApplicationWrapper;

            // The name shown in messages is the file name without extension or folder.
            SetupName = Path.GetFileNameWithoutExtension(setupFilePath);

            Restore = new ParameterlessCommand(OnRestore);
            Discard = new ParameterlessCommand(OnDiscard);
        }

        public string SetupName { get; }

        public string RestoredSetupFilePath { get; private set; }

        public event EventHandler RequestClose;

        private void OnRequestClose(EventArgs e)
        {
            RequestClose?.Invoke(this, e);
        }

        #region Restore Command

        public IParameterlessCommand Restore { get; private set; }

        private void OnRestore()
        {
            // The names are copied into a list once so the restore sees a fixed snapshot of the
            // repository rather than a query that re-reads it.
            IEnumerable<string> currentSetups = m_repository.SetupsInRepository.Select(x => x.Name).ToList();

            string newFilePath;
            // On success the restore may place the setup at a different path than m_setupFilePath,
            // which is why the new path is exposed separately.
            if (m_setupRestore.TryRestoreBackup(m_setupFilePath, m_backupFilePath, currentSetups, out newFilePath))
            {
                RestoredSetupFilePath = newFilePath;
            }
            else
            {
                string text = string.Format(CultureInfo.CurrentCulture, SetupResources.SetupRestoreViewModel_SetupRestoreFailedMessage, SetupName);
                m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow, text, SetupResources.SetupRestoreViewModel_SetupRestoreFailedTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // The dialog closes whether or not the restore worked; RestoredSetupFilePath stays
            // null after a failure.
            OnRequestClose(EventArgs.Empty);
        }

        #endregion

        #region Discard Command

        public IParameterlessCommand Discard { get; private set; }

        private void OnDiscard()
        {
            string text = string.Format(CultureInfo.CurrentCulture, SetupResources.SetupRestoreViewModel_DiscardConfirmationMessage, SetupName);
            MessageBoxResult result = m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow, text, SetupResources.SetupRestoreViewModel_DiscardConfirmationTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only Yes and No can come from a YesNo box, so any other result throws. No leaves the
            // dialog open with the backup kept.
            switch (result)
            {
                case MessageBoxResult.Yes:
                    // The backup is removed only after explicit confirmation, and the dialog
                    // closes only in that case.
                    m_setupRestore.RemoveBackup(m_backupFilePath);
                    OnRequestClose(EventArgs.Empty);
                    break;
                case MessageBoxResult.No:
                    break;
                case MessageBoxResult.None:
                case MessageBoxResult.OK:
                case MessageBoxResult.Cancel:
                    throw new NotSupportedException();
                default:
                    throw new UnexpectedEnumValueException(nameof(result), (int)result, typeof(MessageBoxResult));
            }
        }

        #endregion
    }
}

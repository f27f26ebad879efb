using System;
using System.Windows;
using DordaVio.Toolset.Shell.Setup.Comparison.Views;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// Shows the dialogs of setup comparisons and merges, owned by the main window.
    /// </summary>
    internal sealed class SetupComparisonDialogDisplayer : ISetupComparisonDialogDisplayer
    {
        private readonly ICurrentApplicationWrapper m_applicationWrapper;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;

        public SetupComparisonDialogDisplayer(ICurrentApplicationWrapper applicationWrapper, IStyledMessageBoxHelper messageBoxHelper)
        {
            m_applicationWrapper = applicationWrapper ?? throw new ArgumentNullException(nameof(applicationWrapper));
            m_messageBoxHelper = messageBoxHelper ?? throw new ArgumentNullException(nameof(messageBoxHelper));
        }

        public bool? ShowMergeReportWindow(MergeReportViewModel viewModel)
        {
            return new MergeReportWindow(viewModel) { Owner = m_applicationWrapper.MainWindow }.ShowDialog();
        }

        public bool? ShowCreateMergeFileWindow(CreateMergeFileViewModel viewModel)
        {
            return new CreateMergeFileWindow(viewModel) { Owner = m_applicationWrapper.MainWindow }.ShowDialog();
        }

        public bool? ShowApplyMergeFileWindow(ApplyMergeFileViewModel viewModel)
        {
            return new ApplyMergeFileWindow(viewModel) { Owner = m_applicationWrapper.MainWindow }.ShowDialog();
        }

        public bool? ShowCreateMergedSetupVersionDialog(ICreateSetupVersionViewModel viewModel)
        {
            return new CreateSetupVersionWindow(viewModel) { Owner = m_applicationWrapper.MainWindow }.ShowDialog();
        }

        public void ShowInformation(string information, string caption)
        {
            m_messageBoxHelper.Show(m_applicationWrapper.MainWindow, information, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowWarning(string warning, string caption)
        {
            m_messageBoxHelper.Show(m_applicationWrapper.MainWindow, warning, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowError(string error, string caption)
        {
            m_messageBoxHelper.Show(m_applicationWrapper.MainWindow, error, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

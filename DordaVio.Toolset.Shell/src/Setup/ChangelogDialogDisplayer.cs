/*
 * Shows the advanced copy dialog owned by the application's main window and returns whether the
 * user confirmed it. The main window is read from the wrapper at each call.
 */
using System;

namespace DordaVio.Toolset.Shell.Setup
{
    internal sealed class ChangelogDialogDisplayer : IChangelogDialogDisplayer
    {
        #region Fields

        private readonly ICurrentApplicationWrapper m_applicationWrapper;

        #endregion // Fields

        #region Constructors

        internal ChangelogDialogDisplayer(ICurrentApplicationWrapper applicationWrapper)
        {
            m_applicationWrapper = applicationWrapper ?? throw new ArgumentNullException(nameof(applicationWrapper));
        }

        #endregion // Constructors

        #region Methods

        public bool ShowAdvancedCopy(IAdvanceCopyChangelogViewModel viewModel)
        {
            return AdvancedCopyChangelogWindow.Show(viewModel, m_applicationWrapper.MainWindow);
        }

        #endregion // Methods
    }
}

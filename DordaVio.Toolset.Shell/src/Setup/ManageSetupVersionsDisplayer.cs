using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Class that displays manage setup versions to the user.
    /// </summary>
    sealed class ManageSetupVersionsDisplayer : IManageSetupVersionsDisplayer
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ManageSetupVersionsDisplayer"/> class.
        /// </summary>
        /// <param name="currentApplicationWrapper">An instance that can be used to access the current application.</param>
        public ManageSetupVersionsDisplayer(ICurrentApplicationWrapper currentApplicationWrapper)
        {
            if (currentApplicationWrapper is null)
                throw new ArgumentNullException(nameof(currentApplicationWrapper));
            
            // The main window is read once at construction, so later windows are owned by
            // whichever window was main at that moment.
            m_ownerWindow = currentApplicationWrapper.MainWindow;
        }

        #region IManageSetupVersionsDisplayer Members

        /// <summary>
        /// Displays <see cref="IManageSetupVersionsViewModel"/> to the user.
        /// </summary>
        /// <param name="viewModel">The view model to display.</param>
        public void ShowManageSetupVersions(IManageSetupVersionsViewModel viewModel)
        {
            // The window is always owned by the window captured at construction.
            ManageSetupVersionsWindow.Show(viewModel, m_ownerWindow);
        }

        #endregion

        readonly Window m_ownerWindow;
    }
}

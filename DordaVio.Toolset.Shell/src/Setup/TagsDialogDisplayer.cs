/*
 * Shows the edit-tags window as a child of the application's main window and returns the window's
 * Boolean result.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    internal sealed class TagsDialogDisplayer : ITagsDialogDisplayer
    {
        private readonly Window m_ownerWindow;

        public TagsDialogDisplayer(ICurrentApplicationWrapper currentApplicationWrapper)
        {
            if (currentApplicationWrapper == null) throw new ArgumentNullException("currentApplicationWrapper");

            // The main window is captured once here, so a later change of main window is not
            // followed.
            m_ownerWindow = currentApplicationWrapper.MainWindow;
        }

        public Boolean ShowEditTags(EditTagsViewModel viewModel)
        {
            return(EditTagsWindow.Show(viewModel, m_ownerWindow));
        }
    }
}

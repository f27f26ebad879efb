using DordaVio.Toolset.Shell.Setup.Tags;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Types that can display a dialog for editing tags.
    /// </summary>
    public interface ITagsDialogDisplayer
    {
        /// <summary>
        /// Show the edit tags dialog.
        /// </summary>
        /// <param name="viewModel">The view model containing the tags being edited.</param>
        /// <returns>True when the tags were edited, otherwise false.</returns>
        bool ShowEditTags(EditTagsViewModel viewModel);
    }
}

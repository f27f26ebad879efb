namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Displays the setup columns pop up
    /// </summary>
    public interface ISetupsColumnOptionsDisplayer
    {
        /// <summary>
        /// Show the options popup.
        /// </summary>
        /// <param name="viewModel">The model containing the view model of the options.</param>
        /// <returns>True to effect changes on continue, otherwise false.</returns>
        bool ShowColumnOptions(ISetupsColumnOptionsViewModel viewModel);
    }
}

namespace DordaVio.Toolset.Actions.ViewModels
{
    /// <summary>
    /// Encapsulates a method of navigating to sub-elements of the active action.
    /// </summary>
    public interface IActionNavigator
    {
        /// <summary>
        /// Navigates to the specified URI.
        /// </summary>
        /// <param name="uri">The URI to navigate to.</param>
        void NavigateToAction(string uri);
    }
}

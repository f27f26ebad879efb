namespace DordaVio.Toolset.Actions.ViewModels
{
    /// <summary>
    /// Specifies a capability for a view model to be able to navigate to its
    /// child elements.
    /// </summary>
    public interface ISupportsActionNavigation
    {
        /// <summary>
        /// Gets or sets the <see cref="IActionNavigator"/> to use for navigation.
        /// </summary>
        IActionNavigator ActionNavigator { get; set; }
    }
}

using System;

namespace DordaVio.Toolset.Actions.ViewModels
{
    /// <summary>
    /// Encapsulates a specific action that is being viewed.
    /// </summary>
    public interface IActionViewModel
    {
        /// <summary>
        /// Gets or sets a value indicating whether the action should appear as though
        /// it has input focus.
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// Occurs when <see cref="IsSelected"/> changes.
        /// </summary>
        event EventHandler IsSelectedChanged;

        /// <summary>
        /// Gets or sets a value indicating whether the action's Actions tab is selected
        /// </summary>
        bool IsActionsTabSelected { get; set; }

        /// <summary>
        /// Event raised when <see cref="IsActionsTabSelected"/> changes
        /// </summary>
        event EventHandler IsActionsTabSelectedChanged;

        /// <summary>
        /// Navigates to the child with the specified URI.
        /// </summary>
        /// <param name="uri">A relative URI that identifies the action to be located.</param>
        void NavigateToSubElement(string uri);
    }
}

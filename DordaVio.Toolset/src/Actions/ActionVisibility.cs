namespace DordaVio.Toolset.Actions
{
    /// <summary>
    /// Enumeration of states an action can be in, with respect to whether it is
    /// displayed, hidden, editable or read-only.
    /// </summary>
    public enum ActionVisibility
    {
        /// <summary>
        /// The action will not be shown at all.
        /// </summary>
        Hidden,

        /// <summary>
        /// The action will be visible but not editable.
        /// </summary>
        ReadOnly,

        /// <summary>
        /// The action will be visible and editable.
        /// </summary>
        Editable
    }
}

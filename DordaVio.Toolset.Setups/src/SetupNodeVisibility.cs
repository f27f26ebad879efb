using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Visibility of the setup within PowerUp
    /// </summary>
    public enum SetupNodeVisibility
    {
        /// <summary>
        /// Hidden from view
        /// </summary>
        Hidden = 0,
        /// <summary>
        /// Visible, but read-only
        /// </summary>
        ReadOnly = 1,
        /// <summary>
        /// Visible and editable
        /// </summary>
        Editable = 2,
        /// <summary>
        /// Locked and editable (visible to the master user interface)
        /// </summary>
        Locked = 3
    }
}

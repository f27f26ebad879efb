using DordaVio.Toolset.Setups.Interfaces;
using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that provides setup nodes
    /// </summary>
    public interface ISetupNode : ISetupElement,
        IDebug,
        IVisibility<SetupNodeVisibility>,
        IFavorite,
        IHasName
    {
        /// <summary>
        /// Returns TRUE if a Setup Node has Unsaved Changes
        /// </summary>
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// Event generated on HasUnsavedChanges change
        /// </summary>
        event EventHandler HasUnsavedChangesChanged;

        /// <summary>
        /// Setup node type
        /// </summary>
        Guid SetupNodeType { get; }
    }
}

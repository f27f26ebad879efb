using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that enables items availability as favorite items.
    /// </summary>
    public interface IFavorite
    {
        /// <summary>
        /// Returns whether this item is favorite.
        /// </summary>
        bool IsFavorite { get; }

        /// <summary>
        /// Occurs when IsFavorite changed
        /// </summary>
        event EventHandler IsFavoriteChanged;
    }
}

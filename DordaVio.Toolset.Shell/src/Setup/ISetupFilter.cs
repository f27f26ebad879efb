using System;
using DordaVio.Toolset.Shell.Setup.Tags;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Determins which setups are displayed in the setup VIEW and all the filter in the setup VIEW tree.
    /// </summary>
    public interface ISetupFilter
    {
        /// <summary>
        /// Filter by name
        /// </summary>
        NameFilter NameFilter { get; }

        /// <summary>
        /// Filter by tags
        /// </summary>
        TagsFilter TagsFilter { get; }

        /// <summary>
        /// The filter has changed.
        /// </summary>
        event EventHandler FilterChanged;

        /// <summary>
        /// Does the setup match the filter?
        /// </summary>
        /// <param name="setup">The setup in the repository</param>
        /// <returns>true when the setup matches the filter, otherwise false.</returns>
        bool IsMatch(ISetupInRepositoryViewModel setup);
    }
}

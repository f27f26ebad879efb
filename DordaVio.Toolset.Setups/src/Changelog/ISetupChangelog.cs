using System;

namespace DordaVio.Toolset.Setups.Changelog
{
    /// <summary>
    /// Interface thatmanages the changelog for the setup.
    /// </summary>
    public interface ISetupChangelog : IChangelog
    {
        /// <summary>
        /// Has the setup any unpublished changes to changelog
        /// </summary>
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// Changelog changes saved/applied to setup
        /// </summary>
        event EventHandler HasUnsavedChangesChanged;

        /// <summary>
        /// Manufacturer log changed
        /// </summary>
        event EventHandler ManufacturerLogChanged;

        /// <summary>
        /// User log changed
        /// </summary>
        event EventHandler UserLogChanged;
    }
}

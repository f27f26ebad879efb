using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Version control view model.
    /// </summary>
    public interface IVersionControlViewModel : ISideMenuItemViewModel
    {
        /// <summary>
        /// The version of the setup.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// The manufacturer version of the setup.
        /// </summary>
        int ManufacturerVersion { get; }

        /// <summary>
        /// True when the version control can edit the manufacturer version, otherwise false.
        /// </summary>
        bool CanEditManufacturerVersion { get; }

        /// <summary>
        /// Gets the setup version changelog view model
        /// </summary>
        IChangelogViewModel Changelog { get; }

        /// <summary>
        /// Command to increment the version number.
        /// </summary>
        SimpleCommand IncrementVersionCommand { get; }

        /// <summary>
        /// Command to increment the manufacturer version number.
        /// </summary>
        SimpleCommand IncrementManufacturerVersionCommand { get; }

        /// <summary>
        /// Tool tip for increment version button.
        /// </summary>
        string VersionHelpText { get; }

        /// <summary>
        /// Tool tip for increment manufacturer version button.
        /// </summary>
        string ManufacturerVersionHelpText { get; }

        /// <summary>
        /// Tool tip for manufacturer changelog entry.
        /// </summary>
        string ManufacturerChangelogHelpText { get; }

        /// <summary>
        /// Tool tip for manufacturer user changelog entry.
        /// </summary>
        string ManufacturerPublicChangelogHelpText { get; }
    }
}

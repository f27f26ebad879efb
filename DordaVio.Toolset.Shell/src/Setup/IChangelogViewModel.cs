using System.Collections.ObjectModel;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view model that contains all the information pertaining to a setup version's changelog.
    /// </summary>
    public interface IChangelogViewModel
    {
        /// <summary>
        /// Display user changelog.
        /// </summary>
        bool DisplayUserChangelog { get; }

        /// <summary>
        /// Display Manufacturer changelog
        /// </summary>
        bool DisplayManufacturerChangelog { get; }

        /// <summary>
        /// Can edit manufacturer changelog
        /// </summary>
        bool CanEditManufacturerChangelog { get; }

        /// <summary>
        /// The manufacturer changelog entry of the setup version being edited.
        /// </summary>
        ManufacturerChangelogEntryViewModel PendingManufacturerEntry { get; }

        /// <summary>
        /// The changelog entry of the setup version being edited.
        /// </summary>
        ChangelogEntryViewModel PendingUserEntry { get; }

        /// <summary>
        /// The history of the setup
        /// </summary>
        ObservableCollection<IChangelogEntryViewModel> History { get; }

        /// <summary>
        /// Copy this changelog
        /// </summary>
        SimpleCommand CopyAllCommand { get; }

        /// <summary>
        /// Reveal the advanced options.
        /// </summary>
        SimpleCommand AdvancedCopyCommand { get; }
    }
}

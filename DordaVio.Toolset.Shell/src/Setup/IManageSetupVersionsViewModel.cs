using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A view model to manage setups in the setup repository
    /// </summary>
    public interface IManageSetupVersionsViewModel
    {
        /// <summary>
        /// The setup view name
        /// </summary>
        string SetupName { get; }

        /// <summary>
        /// The version of the setup
        /// </summary>
        int CurrentVersion { get; }

        /// <summary>
        /// The manufacturer version of the setup
        /// </summary>
        int CurrentManufacturerVersion { get; }

        /// <summary>
        /// Show the manufacturer version column
        /// </summary>
        bool ShowManufactureVersionColumn { get;}

        /// <summary>
        /// Show the version column
        /// </summary>
        bool ShowVersionColumn { get; }

        /// <summary>
        /// A collection of setup versions
        /// </summary>
        ObservableCollection<ISetupInRepositoryViewModel> Versions { get; }
        
        /// <summary>
        /// Command that allows the user to import a version to an existing setup.
        /// </summary>
        ICommand ImportCommand { get; }

        /// <summary>
        /// Command that allows the user to export a version of the setup.
        /// </summary>
        ICommand ExportCommand { get; }

        /// <summary>
        /// Command that allows the user to apply a setup version.
        /// </summary>
        ICommand ApplyCommand { get; }

        /// <summary>
        /// Command that allows the user to restore a setup version.
        /// </summary>
        ICommand RestoreCommand { get; }

        /// <summary>
        /// Command that allows the user to delete a setup version.
        /// </summary>
        ICommand DeleteCommand { get; }
    }
}

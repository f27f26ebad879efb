using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Displays a list of setups in a day solution environment comprising off a collection if setup view items.
    /// The user is able to sort the list by any column. Multiple selection is fully supported.
    /// </summary>
    public interface ISetupRepositoryViewModel : ITabContent, INotifyPropertyChanged
    {
        /// <summary>
        /// Can the setup be updated?
        /// </summary>
        bool AllowSetupUpdates { get; }

        /// <summary>
        /// Tooltip for the change setup variant command
        /// </summary>
        string ChangeSetupVariantToolTip { get; }

        /// <summary>
        /// The setup filter to display setups 
        /// </summary>
        ISetupFilter Filter { get; }
        
        /// <summary>
        /// The selected setup in view.
        /// </summary>
        ObservableCollection<SetupInRepositoryViewModel> SelectedSetups { get; }

        /// <summary>
        /// Get all the setups in the setup view. 
        /// </summary>
        ObservableCollection<SetupInRepositoryViewModel> SetupsInRepository { get; }

        /// <summary>
        /// Should we group favorite setups at the top of the setups
        /// </summary>
        bool PrioritizeFavorites { get; }
       
        /// <summary>
        /// Gets the view associated with the current <see cref="ISideMenuViewModel.SelectedItem"/>.
        /// </summary>
        ISideMenuViewModel SideViewModel { get; }

        /// <summary>
        /// Marks the setup as being corrupt, and updates the UI accordingly.
        /// </summary>
        void MarkSetupAsCorrupt(string filePath);

        /// <summary>
        /// Changes the selected setup to use a different metadata variant.
        /// </summary>
        ParameterlessCommand ChangeSetupVariantCommand { get; }
        
        /// <summary>
        /// Compares two setups.
        /// </summary>
        ParameterlessCommand CompareSetupsCommand { get; }

        /// <summary>
        /// Deletes a setup from the setup view.
        /// </summary>
        ParameterlessCommand DeleteSetupsCommand { get; }

        /// <summary>
        /// Duplicate a setup i.e create a new setup based on the selected setup from where it was duplicated.
        /// </summary>
        ParameterlessCommand DuplicateSetupsCommand { get; }

        /// <summary>
        /// Export a setup to the setup repository. 
        /// </summary>
        ParameterlessCommand ExportSetupCommand { get; }

        /// <summary>
        /// Import a setup into the setup repository.
        /// </summary>
        ParameterlessCommand ImportSetupCommand { get; }

        /// <summary>
        /// Open the setup to be worked on in a new subtab.
        /// </summary>
        ParameterlessCommand OpenSetupsCommand { get; }
      
        /// <summary>
        /// Read setups from the device
        /// </summary>
        ParameterlessCommand ReadSetupCommand { get; }
        
        /// <summary>
        /// Rename a setup.
        /// </summary>
        ParameterlessCommand RenameSetupCommand { get; }

        /// <summary>
        /// Change the setup metadata i.e  promote it to the manufacturer's or the customer's version.
        /// </summary>
        ParameterlessCommand ChangeMetadataCommand { get; }

        /// <summary>
        /// Manage the setup's versions.
        /// </summary>
        ParameterlessCommand ManageSetupVersionsCommand { get; }

        /// <summary>
        /// Import a setup into the setup repository.
        /// </summary>
        /// <param name="sourceFilePath">The setup file path.</param>
        /// <param name="openSetup">Should we open the setup too?</param>
        /// <returns>The name of the setup that was imported as it appears in the file system.</returns>
        string ImportSetup(string sourceFilePath, bool openSetup);

        /// <summary>
        /// Similar to <see cref="ChangeSetupVariantCommand"/>, but manually iterates through the command
        /// bindings and updates the CanExecute flag. This solves a problem where using <see cref="ISideMenuViewModel.SelectedItem"/>
        /// was causing another item to be "selected" during a command-initiated switch to another side view item.
        /// </summary>
        void UpdateCanExecuteSetupCommands();

        /// <summary>
        /// Formats the name used when duplicating a setup.
        /// </summary>
        /// <param name="sourceFilePath">The system file path (not setup name) to the setup being duplicated.</param>
        /// <param name="suffix">An optional suffix to be appended.</param>
        /// <returns>The formatted setup name.</returns>
        string FormatDuplicateSetupFilePath(string sourceFilePath, string suffix);

        /// <summary>
        /// Temporarily defers refreshing of the selected items; dispose the returned object
        /// to resume the refresh.
        /// </summary>
        IDisposable DeferRefreshSelectedItems();
    }
}

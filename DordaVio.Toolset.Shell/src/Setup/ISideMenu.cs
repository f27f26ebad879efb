using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents all view models that can be shown in the side menu of the setup repository.
    /// </summary>
    public interface ISideMenuItemViewModel
    {
        /// <summary>
        /// The title to display for this menu item.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Whether this item should show in the side menu.
        /// </summary>
        bool Display { get; }
    }


    /// <summary>
    /// Controls what item of <see cref="ISideMenuItemViewModel"/> is displayed in the side menu and responds to combobox selection changed events.
    /// </summary>
    public interface ISideMenuViewModel
    {
        /// <summary>
        /// Indicates whether the side menu content should be hidden when not in use.
        /// </summary>
        bool AutoHide { get; }
        /// <summary>
        /// Fired when AutoHide changes; the view needs it to show or hide the side menu content.
        /// </summary>
        event EventHandler AutoHideChanged;

        /// <summary>
        /// Determines whether the side menu content should be displayed.
        /// </summary>
        bool DisplaySideMenu { get; }

        /// <summary>
        /// The side menu currently selected and displayed on the left.
        /// </summary>
        ISideMenuItemViewModel SelectedItem { get; }

        /// <summary>
        /// Items available for display in the side menu.
        /// </summary>
        ObservableCollection<ISideMenuItemViewModel> Items { get; }

        /// <summary>
        /// Command to set <see cref="AutoHide"/>.
        /// </summary>
        ICommand ToggleAutoHideCommand { get; }

        /// <summary>
        /// Command to set <see cref="SelectedItem"/>.
        /// </summary>
        ICommand SelectItemCommand { get; }

        /// <summary>
        /// Used by the view when <see cref="AutoHide"/> is set to true to show the side menu once the mouse enters.
        /// </summary>
        ICommand SetupViewEnteredCommand { get; }

        /// <summary>
        /// Used by the view indicate that <see cref="AutoHide"/> should be hidden because the mouse has moved elsewhere.
        /// </summary>
        ICommand MouseEnteredCommand { get; }
    }
}

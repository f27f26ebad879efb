/*
 * Holds the state of a side menu: its items, the selected item, whether it is showing, and whether
 * it auto-hides. The commands change this state. Toggling auto-hide shows the menu when auto-hide
 * goes off, selecting an item shows it, and entering the setup view hides it only while auto-hide
 * is on. Hovering selects an item only while auto-hide is on. The setters are private and raise
 * notifications only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Qualefen.UI;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// Concrete implementation of <see cref="ISideMenuViewModel"/>
	/// </summary>
	sealed class SideMenuViewModel : NotifyPropertyChangedBase, ISideMenuViewModel
	{
		public SideMenuViewModel() : this(Enumerable.Empty<ISideMenuItemViewModel>()) { }

		public SideMenuViewModel(IEnumerable<ISideMenuItemViewModel> items)
		{
			if(items == null)
			{
				throw new ArgumentNullException("items");
			}

			// The items are copied into a new collection, so later changes to the passed sequence
			// are not seen here.
			Items = new ObservableCollection<ISideMenuItemViewModel>( items );

			ToggleAutoHideCommand = new SimpleCommand(OnToggleAutoHide);
			SelectItemCommand = new SimpleCommand<ISideMenuItemViewModel>(OnSelectItem);
			SetupViewEnteredCommand = new SimpleCommand(OnSetupViewEntered);
			MouseEnteredCommand = new SimpleCommand<ISideMenuItemViewModel>(OnMouseEntered);
		}

		#region Fields
		/// <summary>
		/// The menu starts out auto-hiding and hidden.
		/// </summary>
		private bool m_autoHide = true;
		private bool m_displaySideMenu;
		private ISideMenuItemViewModel m_selectedItem;
		#endregion Fields

		#region Commands
		#region ToggleAutoHideCommand
		public ICommand ToggleAutoHideCommand { get; }
		private void OnToggleAutoHide()
		{
			AutoHide = !AutoHide;
			// Visibility follows the new mode: turning auto-hide off shows the menu, and turning
			// it on hides it.
			DisplaySideMenu = !AutoHide;

            if (DisplaySideMenu && SelectedItem == null)
            {
                // The selection stays null if no item has Display set.
                SelectedItem = Items.FirstOrDefault(x => x.Display);
            }

		}
		#endregion

		#region SelectItemCommand
		public ICommand SelectItemCommand { get; }
		private void OnSelectItem(ISideMenuItemViewModel item)
		{
			if(item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			// Selection is limited to members of Items, so a foreign item throws instead of
			// becoming SelectedItem.
			if (!Items.Contains(item))
			{
				throw new InvalidOperationException("Attempting to select item (" + item.Name + ") which is not in the list of items.");
			}

			SelectedItem = item;
			DisplaySideMenu = true;
		}
		#endregion

		#region SetupViewEnteredCommand
		public ICommand SetupViewEnteredCommand { get; }
		private void OnSetupViewEntered()
		{
			if (AutoHide)
			{
				DisplaySideMenu = false;
			}
		}
		#endregion

		#region MouseEnteredCommand
		public ICommand MouseEnteredCommand { get; }
		private void OnMouseEntered(ISideMenuItemViewModel item)
		{
			if (item == null)
				throw new ArgumentNullException(nameof(item));

			if (AutoHide)
			{
				// A hover goes through OnSelectItem, so it shows the menu and also throws for an
				// item that is not in Items.
				OnSelectItem(item);
			}
		}
		#endregion
		#endregion

		#region Properties	
		public bool AutoHide
		{
			get { return m_autoHide; }
			private set
			{
				if(m_autoHide != value)
				{
					m_autoHide = value;
					// AutoHideChanged listeners are notified before the PropertyChanged
					// notification.
					AutoHideChanged?.Invoke(this, EventArgs.Empty);
					OnPropertyChanged(nameof(AutoHide));
				}
			}
		}
		/// <summary>
		/// AutoHide has changed
		/// </summary>
		public event EventHandler AutoHideChanged;

		public bool DisplaySideMenu
		{
			get { return m_displaySideMenu; }
			private set
			{
				if (m_displaySideMenu != value)
				{
					m_displaySideMenu = value;
					OnPropertyChanged(nameof(DisplaySideMenu));
				}
			}
		}

		public ISideMenuItemViewModel SelectedItem
		{
			get { return m_selectedItem; }
			private set
			{
				if(m_selectedItem != value)
				{
					m_selectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
				}
			}
		}

		public ObservableCollection<ISideMenuItemViewModel> Items { get; }
		#endregion Properties	
	}
}

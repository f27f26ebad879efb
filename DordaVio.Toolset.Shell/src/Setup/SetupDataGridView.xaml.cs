#region 	File description
//Summary:
//		Displays the setup repository view model in a data grid.
#endregion

using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// Interaction logic for SetupDataGridView.xaml
	/// </summary>
	public partial class SetupDataGridView : UserControl
	{
		#region Fields
		//<summary>
		//Our view model. 
		//</summary>
		private SetupRepositoryViewModel m_viewModel;

		//<summary>
		//Used to queue up attempts to scroll to and focus the selected row when it's not possible to
		//do it immediately.
		//</summary>
		private bool m_focusDirty;

		//<summary>
		//True if loaded fully. Used to defer scrolling the selected setup into view until we have an items
		//source and are loaded.
		//</summary>
		private bool m_setupsLoaded;

		/// <summary>
		/// Column width used while metadata is updated automatically; a full-width column is used
		/// only when the view model reports AutomaticallyUpdateMetdata as false.
		/// </summary>
		private const int s_metadataColumnShortVersionWidth = 75;
		private const int s_metadataColumnFullVersionWidth = 160;
		#endregion Fields

		public SetupDataGridView()
		{
			InitializeComponent();

			// Handlers are attached once here and never detached, so they live as long as this
			// control and its grid.
			DataContextChanged += SetupDataGridView_DataContextChanged;
			Setups.Loaded += Setups_Loaded;
			Setups.Unloaded += Setups_Unloaded;
			Setups.SelectionChanged += Setups_SelectionChanged;
			Setups.Sorting += Setups_Sorting;
			Setups.LoadingRow += Setups_LoadingRow;
			Setups.UnloadingRow += Setups_UnloadingRow;
		}

		#region Events	
		/// <summary>
		/// Override that is called on the key down event
		/// </summary>
		/// <param name="e">A <see cref="KeyEventArgs"/> that contains the event data.</param>
		/// <exception cref="ArgumentNullException"><paramref name="e"/> is a null reference</exception>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// The null check comes before the base call so a null argument is rejected before any
			// handler runs.
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			base.OnKeyDown(e);

			// Keys already handled by the base class or a child, such as a row's own KeyDown, are
			// not processed a second time.
			if (!e.Handled)
			{
				ProcessKeyDown(e);
			}
		}
		#endregion Events	

		#region Methods
		private void SetupDataGridView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Unhook from the previous view model first so that a replaced data context no longer
			// drives this view.
			if (m_viewModel != null)
			{
				m_viewModel.AutomaticallyUpdateMetadataChanged -= m_viewModel_AutomaticallyUpdateMetadataChanged;
				m_viewModel.SelectedSetups.CollectionChanged -= SelectedSetups_CollectionChanged;
			}

			// A data context of any other type throws here; null is allowed and leaves the view
			// with no view model.
			m_viewModel = (SetupRepositoryViewModel)DataContext;

			if (m_viewModel != null)
			{
				m_viewModel.AutomaticallyUpdateMetadataChanged += m_viewModel_AutomaticallyUpdateMetadataChanged;
				m_viewModel.SelectedSetups.CollectionChanged += SelectedSetups_CollectionChanged;
			}

            // Runs for null too, which falls back to the short width.
            UpdateMetadataColumnWidth();
        }

        private void UpdateMetadataColumnWidth()
        {
            // A null view model compares as not false, so it gets the short width.
            MetadataColumn.Width = m_viewModel?.AutomaticallyUpdateMetdata == false ? s_metadataColumnFullVersionWidth : s_metadataColumnShortVersionWidth;
        }

        private void m_viewModel_AutomaticallyUpdateMetadataChanged(object sender, EventArgs e)
        {
            UpdateMetadataColumnWidth();
        }

        private void SelectedSetups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	    {
            MarkFocusDirty();
	    }

	    private void Setups_Loaded(object sender, RoutedEventArgs e)
		{
			m_setupsLoaded = true;
			// The grid's selection and the view model's SelectedSetups are kept the same both ways from the first load on.
			if (m_viewModel != null && DordaVio.Toolset.Controls.ItemsControlWithDetails.GetSynchronizedSelectedItems(Setups) == null)
			{
				DordaVio.Toolset.Controls.ItemsControlWithDetails.SetSynchronizedSelectedItems(Setups, m_viewModel.SelectedSetups);
			}
			FocusSelectedRow();
		}

		private void Setups_Unloaded(object sender, RoutedEventArgs e)
		{
			m_setupsLoaded = false;
		}

		private void Setups_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			MarkFocusDirty();
			// Selection is pushed to the view model after the focus request so the view model sees
			// the grid's new selection.
			m_viewModel?.SelectedItemsChanged();
		}

		private void Setups_Sorting(object sender, DataGridSortingEventArgs e)
		{
			// When the state, metadata or last modified column is sorted for the first time,
			// start with an ascending sort.
			if (e.Column.SortDirection == null)
			{
				if (e.Column == StateColumn || e.Column == MetadataColumn || e.Column == LastModifiedColumn)
				{
					e.Column.SortDirection = ListSortDirection.Ascending;
				}
			}
			// m_viewModel is dereferenced without a null check, so sorting assumes a data context
			// is set.
			if (m_viewModel.PrioritizeFavorites)
			{
				// At this point the sort has not yet been applied to OUR
				// collection view since it's handled within the dispatch
				// chain. Post the reshuffle to the UI dispatcher to occur
				// after the sorting operation.
				Dispatcher.BeginInvoke(new Action(m_viewModel.UpdateSorting));	
			}
		}

		private void Setups_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			// Rows are recycled by virtualization, so handlers are attached per load and removed
			// on unload to keep each row from collecting duplicate subscriptions.
			e.Row.MouseDoubleClick += Row_MouseDoubleClick;
			e.Row.KeyDown += Row_KeyDown;
		}

		private void Setups_UnloadingRow(object sender, DataGridRowEventArgs e)
		{
			e.Row.MouseDoubleClick -= Row_MouseDoubleClick;
			e.Row.KeyDown -= Row_KeyDown;
		}

		private void Row_KeyDown(object sender, KeyEventArgs e)
		{
			ProcessKeyDown(e);
		}

		private void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			OpenSelectedSetups();
		}
				
		private void MetadataUpgradeIcon_TouchUp(object sender, TouchEventArgs e)
		{
			OpenUpgradeContextMenu((FrameworkElement)sender);
		}

		private void MetadataUpgradeIcon_MouseUp(object sender, MouseButtonEventArgs e)
		{
			OpenUpgradeContextMenu((FrameworkElement)sender);
		}

		private void ModelUpgradeIcon_TouchUp(object sender, TouchEventArgs e)
		{
			OpenUpgradeContextMenu((FrameworkElement)sender);
		}

		private void ModelUpgradeIcon_MouseUp(object sender, MouseButtonEventArgs e)
		{
			OpenUpgradeContextMenu((FrameworkElement)sender);
		}
		
		private void MetadataUpgradeIcon_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// A right click on an icon in an unselected row makes that row the selection, so the
			// context menu acts on the row under the pointer.
			m_viewModel.ReplaceSelectionIfNotSelected((SetupInRepositoryViewModel)((FrameworkElement)sender).DataContext);
		}

		private void ModelUpgradeIcon_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			m_viewModel.ReplaceSelectionIfNotSelected((SetupInRepositoryViewModel)((FrameworkElement)sender).DataContext);
		}

		/// <summary>
		/// Left click and touch open the icon's own context menu explicitly; PlacementTarget is set
		/// first so the menu appears at the icon and its bindings resolve against it.
		/// </summary>
		private static void OpenUpgradeContextMenu(FrameworkElement upgradeIcon)
		{
			var menu = upgradeIcon.ContextMenu;
			if (menu != null)
			{
				menu.PlacementTarget = upgradeIcon;
				menu.IsOpen = true;
			}
		}

		//<summary>
		//Queue up an attempt to scroll to and focus the selected row since we may not be able to do it immediately.
		//Sets a dirty flag then calls <see cref="FocusSelectedRow"/>.
		//The ActualWidth and ActualHeight values are correctly populated by the layout engine
		//when the layout is finished processing. Since the layout engine is asynchronous, we
		//need to queue up our attempt to Focus the selected row and continue to check until
		//the layout is done processing.
		//</summary>
		private void MarkFocusDirty()
		{
			// While a focus request is pending, further selection changes are collapsed into it
			// rather than queued again.
			if (!m_focusDirty)
			{
				m_focusDirty = true;
				FocusSelectedRow();
			}
		}

		//<summary>
		//Attempts to focus the selected row if we are already dirty.
		//</summary>
		private void FocusSelectedRow()
		{
			// Until the grid has loaded, the request stays pending and Setups_Loaded completes it.
			if (m_setupsLoaded && m_focusDirty)
			{
				// In order to focus a row, we first must ensure the container (i.e. row) exists
				// for the item we want (i.e. setup).
				int selectedIndex = Setups.SelectedIndex;

				// Crash avoidance: if index is out of bounds, abort
				if (selectedIndex >= 0 && selectedIndex < Setups.Items.Count)
				{
					var selectedContainer = (DataGridRow)Setups.ItemContainerGenerator.ContainerFromIndex(selectedIndex);

					//container may not exist when we scroll to the selected item (virtualization?), so do the inverse
					if (selectedContainer == null)
					{
						// With virtualization, an off-screen row has no container; scrolling it
						// into view creates one, which is then looked up again.
						Setups.ScrollIntoView(Setups.Items[selectedIndex]);
						selectedContainer = (DataGridRow)Setups.ItemContainerGenerator.ContainerFromIndex(selectedIndex);
					}

					if (selectedContainer != null)
					{
						selectedContainer.BringIntoView();
						selectedContainer.Focus();
					}
				}
				// The flag is cleared even when no container was found, so a failed attempt is not
				// retried until the next selection change.
				m_focusDirty = false;
			}
		}

		//<summary>
		//We have to explicitly handle keyboard nav on the grid for Return, F2, Delete, Home and End
		//</summary>
		public void ProcessKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				// Return is always marked handled, even when opening is disabled, so the grid does
				// not also move to the next row.
				case Key.Return:
					e.Handled = true;
					OpenSelectedSetups();
					break;

				case Key.F2:
					if (m_viewModel != null && !m_viewModel.RenameSetupCommand.IsExecuteDisabled )
					{
						e.Handled = true;
						m_viewModel.RenameSetup();
					}
					break;
				case Key.Delete:
					if (m_viewModel != null && !m_viewModel.DeleteSetupsCommand.IsExecuteDisabled)
					{
						e.Handled = true;
						m_viewModel.DeleteSetups();
					}
					break;
				case Key.Home:
					{
						var grid = Setups;
						if (grid.Items.Count > 0)
						{
							grid.SelectedIndex = 0;
							// ScrollIntoView runs after SelectedIndex so it uses the newly
							// selected item.
							grid.ScrollIntoView(grid.SelectedItem);
							e.Handled = true;
						}
					}
					break;
				case Key.End:
					{
						var grid = Setups;
						if (grid.Items.Count > 0)
						{
							grid.SelectedIndex = grid.Items.Count - 1;
							grid.ScrollIntoView(grid.SelectedItem);
							e.Handled = true;
						}
					}
					break;
			}
		}

		private void OpenSelectedSetups()
		{
			// Opening goes through the command so its enabled state is respected for both Return
			// and double click.
			if (m_viewModel != null && !m_viewModel.OpenSetupsCommand.IsExecuteDisabled)
			{
				m_viewModel.OpenSetupsCommand.Execute(null);
			}
		}
		#endregion Methods
	}
}

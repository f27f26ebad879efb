/*
 * Backs a settings view in which the user chooses which telltale names the report shows and in
 * what order. It edits the report view model's own Telltales collection in place, so the report
 * sees each add, remove or move at once, and each edit is followed by a Save on the report. The
 * view passes its list selections in through SetSelectedDisplayedTelltales and
 * SetSelectedAvailableTelltales. UpdateCommands recomputes the four commands' enabled state after
 * every selection change or edit, and each command method also checks its own condition before
 * acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	internal class TabularOutingReportSettingsViewModel : NotifyPropertyChangedBase
	{
		#region Private data

		private readonly ParameterlessCommand m_moveTelltalesDownCommand;
		private readonly ParameterlessCommand m_moveTelltalesUpCommand;
		private readonly ParameterlessCommand m_addTelltalesCommand;
		private readonly ParameterlessCommand m_removeTelltalesCommand;
		private ObservableCollection<String> m_displayedTelltales;
		private String m_selectedTelltale;
		/// <summary>
		/// The selection lists start empty so the Can checks work before the view reports any
		/// selection; with both empty, all four commands start disabled.
		/// </summary>
		private IList<String> m_selectedDisplayedTelltales = new List<String>();
		private IList<String> m_selectedAvailableTelltales = new List<String>();

		#endregion

		public TabularOutingReportSettingsViewModel( TabularOutingReportViewModel tabularOutingReportViewModel )
		{
			TabularOutingReportViewModel = tabularOutingReportViewModel;
			// This is the same collection instance, not a copy, so edits here rebuild the report's
			// telltale view models through its CollectionChanged handler.
			m_displayedTelltales = tabularOutingReportViewModel.Telltales;
			m_addTelltalesCommand = new ParameterlessCommand( AddTelltales );
			m_removeTelltalesCommand = new ParameterlessCommand( RemoveTelltales );
			m_moveTelltalesUpCommand = new ParameterlessCommand( MoveTelltalesUp );
			m_moveTelltalesDownCommand = new ParameterlessCommand( MoveTelltalesDown );
			UpdateCommands();
		}

		#region Public properties

		public ObservableCollection<String> DisplayedTelltales
		{
			get
			{ return m_displayedTelltales; }
		}

		public String SelectedTelltale
		{
			get
			{ return m_selectedTelltale; }
			set
			{
				// Commands are refreshed only when Set returns true.
				if ( Set( new PropertyChangedEventArgs( "SelectedTelltale" ), ref m_selectedTelltale, value ) )
				{
					UpdateCommands();
				}
			}
		}

		public TabularOutingReportViewModel TabularOutingReportViewModel { get; private set; }

		#region AddTelltalesCommand

		public ICommand AddTelltalesCommand
		{
			get
			{ return m_addTelltalesCommand; }
		}

		private Boolean CanAddTelltales
		{
			get
			{ return m_selectedAvailableTelltales.Any(); }
		}

		private void AddTelltales()
		{
			if ( m_selectedAvailableTelltales.Any() )
			{
				foreach ( String selectedAvailableTelltale in m_selectedAvailableTelltales )
				{
					// Names already displayed are skipped, so adding never creates duplicates.
					if ( !m_displayedTelltales.Contains( selectedAvailableTelltale ) )
					{
						m_displayedTelltales.Add( selectedAvailableTelltale );
					}
				}
				UpdateCommands();
				TabularOutingReportViewModel.Save();
			}
		}

		#endregion

		#region RemoveTelltalesCommand

		public ICommand RemoveTelltalesCommand
		{
			get
			{ return m_removeTelltalesCommand; }
		}

		private Boolean CanRemoveTelltales
		{
			get
			{ return m_selectedDisplayedTelltales.Any(); }
		}

		private void RemoveTelltales()
		{
			if ( m_selectedDisplayedTelltales.Any() )
			{
				// A single removal moves the selection to a neighbour. For example, removing B
				// from [A,B,C] leaves [A,C], and index 1 is still valid, so C is selected.
				// Removing C from [A,B,C] gives index 2 beyond [A,B], so B is selected. Removing
				// the only item selects null.
				if ( m_selectedDisplayedTelltales.Count == 1 )
				{
					String selected = m_selectedDisplayedTelltales.First();
					Int32 selectedIndex = m_displayedTelltales.IndexOf( selected );
					m_displayedTelltales.Remove( selected );

					if ( selectedIndex <= m_displayedTelltales.Count - 1 )
					{
						SelectedTelltale = m_displayedTelltales[selectedIndex];
					}
					else if ( ( selectedIndex >= m_displayedTelltales.Count ) && m_displayedTelltales.Count > 0 )
					{
						SelectedTelltale = m_displayedTelltales[m_displayedTelltales.Count - 1];
					}
					else
					{
						SelectedTelltale = null;
					}
				}
				else
				{
					// When several items are removed, SelectedTelltale is left as it was.
					foreach ( String selected in m_selectedDisplayedTelltales.ToList() )
					{
						m_displayedTelltales.Remove( selected );
					}
				}
				UpdateCommands();
				TabularOutingReportViewModel.Save();
			}
		}

		#endregion

		#region MoveTelltalesUpCommand

		public ICommand MoveTelltalesUpCommand
		{
			get
			{ return m_moveTelltalesUpCommand; }
		}

		private Boolean CanMoveTelltalesUp
		{
			get
			{
				Boolean retCanMoveTelltalesUp = false;
				// Only the first selected item is checked. Because SetSelectedDisplayedTelltales
				// stores the selection in display order, that item is the topmost, so moving up is
				// enabled only when the top of the selection is not already first.
				String selectedTelltale = m_selectedDisplayedTelltales.FirstOrDefault();
				if ( selectedTelltale != null )
				{
					retCanMoveTelltalesUp = ( m_displayedTelltales.IndexOf( selectedTelltale ) > 0 );
				}
				return retCanMoveTelltalesUp;
			}
		}

		private void MoveTelltalesUp()
		{
			if ( !CanMoveTelltalesUp )
				return;

			// Items are processed top to bottom so a selected block keeps its shape. For example,
			// with [A,B,C,D] and B,C selected, B goes to 0 giving [B,A,C,D], then C goes to 1
			// giving [B,C,A,D].
			foreach ( String selectedDisplayedTelltale in m_selectedDisplayedTelltales )
			{
				Int32 index = m_displayedTelltales.IndexOf( selectedDisplayedTelltale );
				if ( index > 0 )
				{
					m_displayedTelltales.Move( index, index - 1 );
				}
			}
			UpdateCommands();
			TabularOutingReportViewModel.Save();
		}

		#endregion

		#region MoveTelltalesDownCommand

		public ICommand MoveTelltalesDownCommand
		{
			get
			{ return m_moveTelltalesDownCommand; }
		}

		private Boolean CanMoveTelltalesDown
		{
			get
			{
				Boolean retCanMoveTelltalesDown = false;
				// The last selected item in display order is the bottommost one.
				String selectedTelltale = m_selectedDisplayedTelltales.LastOrDefault();
				if ( selectedTelltale != null )
				{
					retCanMoveTelltalesDown = ( m_displayedTelltales.IndexOf( selectedTelltale ) < ( m_displayedTelltales.Count - 1 ) );
				}
				return retCanMoveTelltalesDown;
			}
		}

		private void MoveTelltalesDown()
		{
			if ( !CanMoveTelltalesDown )
				return;

			// Bottom-first order mirrors MoveTelltalesUp. For example, with [A,B,C,D] and B,C
			// selected, C goes to 3 giving [A,B,D,C], then B goes to 2 giving [A,D,B,C].
			foreach ( String selectedDisplayedTelltale in m_selectedDisplayedTelltales.Reverse() )
			{
				Int32 index = m_displayedTelltales.IndexOf( selectedDisplayedTelltale );
				if ( index < ( m_displayedTelltales.Count - 1 ) )
				{
					m_displayedTelltales.Move( index, index + 1 );
				}
			}
			UpdateCommands();
			TabularOutingReportViewModel.Save();
		}

		#endregion

		/// <summary>
		/// Selects the specified telltales.
		/// </summary>
		/// <param name="selectedItems"></param>
		public void SetSelectedDisplayedTelltales( IList selectedItems )
		{
			// Filtering the displayed collection stores the selection in display order, not click
			// order, and drops any item that is not currently displayed.
			m_selectedDisplayedTelltales = m_displayedTelltales.Where( selectedItems.Contains ).ToList();
			UpdateCommands();
		}

		/// <summary>
		/// Selects the specified telltales.
		/// </summary>
		/// <param name="selectedItems"></param>
		public void SetSelectedAvailableTelltales(IList selectedItems)
		{
			// Cast throws InvalidCastException if any selected item is not a string; the order
			// from the view is kept.
			m_selectedAvailableTelltales = selectedItems.Cast<String>().ToList();
			UpdateCommands();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Each flag is the inverse of its Can check, so a command is disabled exactly when its
		/// condition is false.
		/// </summary>
		private void UpdateCommands()
		{
			m_addTelltalesCommand.IsExecuteDisabled = !CanAddTelltales;
			m_removeTelltalesCommand.IsExecuteDisabled = !CanRemoveTelltales;
			m_moveTelltalesUpCommand.IsExecuteDisabled = !CanMoveTelltalesUp;
			m_moveTelltalesDownCommand.IsExecuteDisabled = !CanMoveTelltalesDown;
		}

		#endregion
	}
}

/*
 * Extends the collection view model with named groups: each item view model carries a group string
 * that is read and written through the two delegates passed in. Every selection change updates the
 * set-group command, expands the group of each selected item and recomputes SelectedGroups as the
 * groups whose items are all selected. Three string-parameter commands act on this state. One
 * assigns the selected items to a group and refreshes the view, one toggles selection of a whole
 * group, and one toggles a group's expanded state while moving the selection into an expanded
 * group. Selection changes only add to ExpandedGroups; groups are removed only by the collapse
 * command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels
{
	[SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public partial class CollectionViewModelWithGrouping<TSetupElement, TCollectionItem, TCollectionItemViewModel> :
		CollectionViewModel<TSetupElement, TCollectionItem, TCollectionItemViewModel>
		where TSetupElement : SetupElement
		where TCollectionItem : SetupElement
		where TCollectionItemViewModel : ViewModelBase
	{
		static readonly PropertyChangedEventArgs s_selectedGroupsChangedArgs = new PropertyChangedEventArgs("SelectedGroups");

		private readonly Func<TCollectionItemViewModel, string> m_getItemGroupFromViewModel;
		private readonly Action<TCollectionItemViewModel, string> m_setItemGroupFromViewModel;

		private ObservableCollection<string> m_selectedGroups;

		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public CollectionViewModelWithGrouping(
			TSetupElement setupElement,
			SmartCollection<TCollectionItem, TSetupElement> collection,
			Func<TSetupElement, TCollectionItem, TCollectionItemViewModel> createCollectionItemViewModel,
			Func<TCollectionItemViewModel, TCollectionItem> getItemFromViewModel,
			Func<TCollectionItemViewModel, string> getItemGroupFromViewModel,
			Action<TCollectionItemViewModel, string> setItemGroupFromViewModel)
			: base(setupElement, collection, createCollectionItemViewModel, getItemFromViewModel)
		{
			m_getItemGroupFromViewModel = getItemGroupFromViewModel;
			m_setItemGroupFromViewModel = setItemGroupFromViewModel;

			ExpandedGroups = new ObservableCollection<string>();
			SelectedGroups = new ObservableCollection<string>();

			SetSelectedItemsGroupCommand = new ParameterCommand<string>(SetSelectedItemsGroup);
			SelectGroupItemsCommand = new ParameterCommand<string>(SelectGroupItems);

			CollapseExpandGroupCommand = new ParameterCommand<string>(CollapseExpandGroup);
		}

		protected override void OnSelectedItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnSelectedItemsChanged(e);
			UpdateCanSetSelectedItemsGroup();
			UpdateExpandedGroups();
			UpdateSelectedGroups();
		}

		public ObservableCollection<string> ExpandedGroups { get; private set; }

		private void UpdateExpandedGroups()
		{
			foreach (var selectedItem in SelectedItems)
			{
				var group = m_getItemGroupFromViewModel(selectedItem);
				if (!ExpandedGroups.Contains(group))
					ExpandedGroups.Add(group);
			}
		}

		/// <summary>
		/// A group counts as selected when every item in it is selected.
		/// </summary>
		private void UpdateSelectedGroups()
		{
			// Null while the base constructor builds the items.
			if (SelectedGroups == null)
				return;

			// Items are grouped by their group string, and only groups with no unselected item are
			// kept. E.g. A and B in g1, C in g2, with A and B selected, gives [g1].
			var selectedGroups = Items.GroupBy(m_getItemGroupFromViewModel)
				.Where(group => group.All(SelectedItems.Contains))
				.Select(group => group.Key)
				.ToList();
			// SelectedGroups is updated by removing and adding the differences rather than being
			// replaced, so bound observers see individual changes on the same collection instance.
			// The ToList snapshots keep the loops from enumerating a collection they change.
			foreach (var group in SelectedGroups.Except(selectedGroups).ToList())
				SelectedGroups.Remove(group);
			foreach (var group in selectedGroups.Except(SelectedGroups).ToList())
				SelectedGroups.Add(group);
		}

		public ObservableCollection<string> SelectedGroups
		{
			get
			{
				return m_selectedGroups;
			}
			private set
			{
				m_selectedGroups = value;
				OnPropertyChanged(s_selectedGroupsChangedArgs);
			}
		}

		private void RefreshCollectionView()
		{
			// The selection is copied, emptied before Refresh and restored afterwards, so the same
			// view models are selected once the view has regrouped them.
			var items = SelectedItems.ToList();
			SelectedItems.Clear();
			ItemsView.Refresh();
			foreach (var item in items)
				SelectedItems.Add(item);
		}

		public ParameterCommand<string> SetSelectedItemsGroupCommand { get; private set; }
		private void SetSelectedItemsGroup(string group)
		{
			foreach (var item in SelectedItems)
				m_setItemGroupFromViewModel(item, group);
			RefreshCollectionView();
		}

		protected void UpdateCanSetSelectedItemsGroup()
		{
			// The command is null while the base constructor raises selection events, before this
			// constructor creates it.
			if (SetSelectedItemsGroupCommand != null)
				SetSelectedItemsGroupCommand.IsExecuteDisabled = !SelectedItems.Any();
		}

		public ParameterCommand<string> SelectGroupItemsCommand { get; private set; }
		private void SelectGroupItems(string group)
		{
			var itemsInGroup = Items.Where(vm => m_getItemGroupFromViewModel(vm) == group);
			var selectedItems = SelectedItems.Where(vm => m_getItemGroupFromViewModel(vm) == group);

			// Acts as a toggle. When no item of the group is unselected, the whole group is
			// deselected; this also applies when the group has no items. Otherwise the missing
			// items are added and the group is expanded. E.g. with g1 holding A and B and only A
			// selected, the first call adds B and the next removes both.
			if (!itemsInGroup.Except(selectedItems).Any())
			{
				foreach (var item in itemsInGroup)
					SelectedItems.Remove(item);
			}
			else
			{
				foreach (var item in itemsInGroup.Except(selectedItems))
					SelectedItems.Add(item);
				if (!ExpandedGroups.Contains(group))
					ExpandedGroups.Add(group);
			}
		}

		private void SelectFirstItemInGroup(string group)
		{
			var itemsInGroup = Items.Where(vm => m_getItemGroupFromViewModel(vm) == group);
			if (itemsInGroup.Any())
			{
				// The selection is replaced by the group's first item in Items order; an empty
				// group leaves the selection untouched.
				SelectedItems.Clear();
				SelectedItems.Add(itemsInGroup.First());
			}
		}

		public ParameterCommand<string> CollapseExpandGroupCommand { get; private set; }
		private void CollapseExpandGroup(string group)
		{
			if (ExpandedGroups.Contains(group))
			{
				// After collapsing, the selection moves to the first item of the earliest
				// remaining expanded group, if any is left.
				ExpandedGroups.Remove(group);
				if (ExpandedGroups.Any())
					SelectFirstItemInGroup(ExpandedGroups.First());
			}
			else
			{
				ExpandedGroups.Add(group);
				SelectFirstItemInGroup(group);
			}
		}
	}
}

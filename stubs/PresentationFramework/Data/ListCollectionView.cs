// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): the view of a list, which may
// be ordered by a comparer of its own, and whose item edited is filtered and sorted again once committed.

using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Windows.Data
{
	public class ListCollectionView : CollectionView, IEditableCollectionView
	{
		private IComparer m_customSort;

		public ListCollectionView(IList list)
			: base(list)
		{
		}

		public IComparer CustomSort
		{
			get { return m_customSort; }
			set
			{
				m_customSort = value;
				Refresh();
			}
		}

		public bool? IsLiveSorting { get; set; }

		public bool? IsLiveGrouping { get; set; }

		public bool? IsLiveFiltering { get; set; }

		public ObservableCollection<string> LiveSortingProperties { get; } = new ObservableCollection<string>();

		public ObservableCollection<string> LiveGroupingProperties { get; } = new ObservableCollection<string>();

		public ObservableCollection<string> LiveFilteringProperties { get; } = new ObservableCollection<string>();

		// IEditableCollectionView (WindowsBase): an item is edited in place; adding and removing go through the list.
		public object CurrentEditItem { get; private set; }

		public bool IsEditingItem => CurrentEditItem != null;

		public bool CanCancelEdit => false;

		public bool CanAddNew => false;

		public bool CanRemove => false;

		public object CurrentAddItem => null;

		public bool IsAddingNew => false;

		public NewItemPlaceholderPosition NewItemPlaceholderPosition { get; set; }

		public void EditItem(object item)
		{
			CurrentEditItem = item;
		}

		public void CommitEdit()
		{
			CurrentEditItem = null;
			Refresh();
		}

		public void CancelEdit() => throw new NotSupportedException();

		public object AddNew() => throw new NotSupportedException();

		public void CommitNew() => throw new NotSupportedException();

		public void CancelNew() => throw new NotSupportedException();

		public void Remove(object item) => throw new NotSupportedException();

		public void RemoveAt(int index) => throw new NotSupportedException();

		internal override IComparer Comparer => m_customSort ?? base.Comparer;
	}
}

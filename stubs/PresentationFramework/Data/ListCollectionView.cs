// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): the view of a list, which may
// be ordered by a comparer of its own.

using System.Collections;
using System.Collections.ObjectModel;

namespace System.Windows.Data
{
	public class ListCollectionView : CollectionView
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

		/// <summary>Gets whether an item is being edited: items are edited in place here.</summary>
		public bool IsEditingItem => false;

		public void CommitEdit()
		{
		}

		internal override IComparer Comparer => m_customSort ?? base.Comparer;
	}
}

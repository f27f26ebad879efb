// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Windows.Data
{
	/// <summary>A view of a list; a custom sort orders its items.</summary>
	public class ListCollectionView : CollectionView
	{
		public ListCollectionView(IList list)
			: base(list)
		{
		}

		public IComparer CustomSort { get; set; }

		public bool? IsLiveSorting { get; set; }

		public bool? IsLiveGrouping { get; set; }

		public bool? IsLiveFiltering { get; set; }

		/// <summary>Gets whether an item is being edited: items are edited in place here.</summary>
		public bool IsEditingItem => false;

		public void CommitEdit()
		{
		}

		public ObservableCollection<string> LiveSortingProperties { get; } = new ObservableCollection<string>();

		public ObservableCollection<string> LiveGroupingProperties { get; } = new ObservableCollection<string>();

		public ObservableCollection<string> LiveFilteringProperties { get; } = new ObservableCollection<string>();

		protected override IEnumerable<object> Items
		{
			get
			{
				var items = base.Items;
				return CustomSort == null ? items : items.OrderBy(item => item, Comparer<object>.Create(CustomSort.Compare));
			}
		}
	}
}

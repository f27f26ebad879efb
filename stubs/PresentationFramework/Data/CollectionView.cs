// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): a view of a collection that
// filters and sorts it and tracks a current item, following the collection's changes. Groups are not formed.

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace System.Windows.Data
{
	public class CollectionView : ICollectionView
	{
		private readonly ObservableCollection<GroupDescription> m_groupDescriptions = new ObservableCollection<GroupDescription>();
		private readonly SortDescriptionCollection m_sortDescriptions = new SortDescriptionCollection();
		private List<object> m_items = new List<object>();
		private Predicate<object> m_filter;
		private int m_currentPosition = -1;

		public CollectionView(IEnumerable collection)
		{
			SourceCollection = collection ?? throw new ArgumentNullException(nameof(collection));
			if (collection is INotifyCollectionChanged notifying)
				notifying.CollectionChanged += (sender, e) => Refresh();
			m_items = BuildView();
			m_currentPosition = m_items.Count > 0 ? 0 : -1;
		}

		public event EventHandler CurrentChanged;

		public event CurrentChangingEventHandler CurrentChanging;

		protected event NotifyCollectionChangedEventHandler CollectionChanged;

		event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
		{
			add { CollectionChanged += value; }
			remove { CollectionChanged -= value; }
		}

		public virtual IEnumerable SourceCollection { get; }

		public virtual Predicate<object> Filter
		{
			get { return m_filter; }
			set
			{
				m_filter = value;
				Refresh();
			}
		}

		public virtual bool CanFilter => true;

		public virtual bool CanSort => true;

		public virtual bool CanGroup => true;

		public virtual CultureInfo Culture { get; set; }

		public virtual SortDescriptionCollection SortDescriptions => m_sortDescriptions;

		public virtual ObservableCollection<GroupDescription> GroupDescriptions => m_groupDescriptions;

		public virtual ReadOnlyObservableCollection<object> Groups => null;

		public virtual int Count => m_items.Count;

		public virtual bool IsEmpty => m_items.Count == 0;

		public virtual object CurrentItem => m_currentPosition >= 0 && m_currentPosition < m_items.Count ? m_items[m_currentPosition] : null;

		public virtual int CurrentPosition => m_currentPosition;

		public virtual bool IsCurrentAfterLast => m_currentPosition >= m_items.Count;

		public virtual bool IsCurrentBeforeFirst => m_currentPosition < 0;

		public static object NewItemPlaceholder { get; } = new object();

		public virtual object GetItemAt(int index) => m_items[index];

		public virtual int IndexOf(object item) => m_items.IndexOf(item);

		public virtual bool Contains(object item) => m_items.Contains(item);

		public virtual IDisposable DeferRefresh() => new RefreshOnDispose(this);

		/// <summary>Filters and sorts the collection again; the current item stays current while it is in the view.</summary>
		public virtual void Refresh()
		{
			var current = CurrentItem;
			m_items = BuildView();
			m_currentPosition = current != null && m_items.Contains(current) ? m_items.IndexOf(current) : Math.Min(m_currentPosition, m_items.Count - 1);
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public virtual bool MoveCurrentTo(object item) => MoveCurrentToPosition(m_items.IndexOf(item));

		public virtual bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

		public virtual bool MoveCurrentToLast() => MoveCurrentToPosition(m_items.Count - 1);

		public virtual bool MoveCurrentToNext() => MoveCurrentToPosition(m_currentPosition + 1);

		public virtual bool MoveCurrentToPrevious() => MoveCurrentToPosition(m_currentPosition - 1);

		public virtual bool MoveCurrentToPosition(int position)
		{
			position = position >= m_items.Count ? m_items.Count : Math.Max(-1, position);
			if (position != m_currentPosition)
			{
				var changing = new CurrentChangingEventArgs();
				CurrentChanging?.Invoke(this, changing);
				if (changing.Cancel)
					return CurrentItem != null;
				m_currentPosition = position;
				CurrentChanged?.Invoke(this, EventArgs.Empty);
			}

			return CurrentItem != null;
		}

		public IEnumerator GetEnumerator() => m_items.GetEnumerator();

		/// <summary>The order of the view: the sort descriptions' properties, in turn.</summary>
		internal virtual IComparer Comparer => m_sortDescriptions.Count == 0 ? null : new SortDescriptionsComparer(m_sortDescriptions);

		private List<object> BuildView()
		{
			var items = SourceCollection.Cast<object>().Where(item => m_filter == null || m_filter(item)).ToList();
			var comparer = Comparer;
			// OrderBy keeps equal items in the collection's order.
			return comparer == null ? items : items.OrderBy(item => item, Comparer<object>.Create(comparer.Compare)).ToList();
		}

		private sealed class SortDescriptionsComparer : IComparer
		{
			private readonly SortDescription[] m_descriptions;

			public SortDescriptionsComparer(IEnumerable<SortDescription> descriptions)
			{
				m_descriptions = descriptions.ToArray();
			}

			public int Compare(object x, object y)
			{
				foreach (var description in m_descriptions)
				{
					var result = Comparer<object>.Default.Compare(Value(x, description.PropertyName), Value(y, description.PropertyName));
					if (result != 0)
						return description.Direction == ListSortDirection.Ascending ? result : -result;
				}

				return 0;
			}

			private static object Value(object item, string propertyName) => item?.GetType().GetProperty(propertyName)?.GetValue(item);
		}

		private sealed class RefreshOnDispose : IDisposable
		{
			private readonly CollectionView m_view;

			public RefreshOnDispose(CollectionView view)
			{
				m_view = view;
			}

			public void Dispose() => m_view.Refresh();
		}
	}
}

// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Data
{
	/// <summary>
	/// A view over a collection: it keeps the current item and the grouping the view models set; it neither sorts nor
	/// groups (nothing is displayed).
	/// </summary>
	public class CollectionView : ICollectionView
	{
		private readonly IEnumerable m_collection;
		private object m_currentItem;

		public CollectionView(IEnumerable collection)
		{
			m_collection = collection;
			m_currentItem = null;
		}

		public virtual event EventHandler CurrentChanged;

		public event CurrentChangingEventHandler CurrentChanging;

		event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
		{
			add { }
			remove { }
		}

		public virtual object CurrentItem => m_currentItem;

		public virtual int CurrentPosition => IndexOf(m_currentItem);

		public virtual ObservableCollection<GroupDescription> GroupDescriptions { get; } = new ObservableCollection<GroupDescription>();

		public virtual IEnumerable SourceCollection => m_collection;

		public virtual bool CanFilter => false;

		public virtual bool CanGroup => true;

		public virtual bool CanSort => false;

		public virtual CultureInfo Culture { get; set; }

		public virtual Predicate<object> Filter { get; set; }

		public virtual ReadOnlyObservableCollection<object> Groups => null;

		public virtual bool IsCurrentAfterLast => false;

		public virtual bool IsCurrentBeforeFirst => m_currentItem == null;

		public virtual bool IsEmpty => !m_collection.GetEnumerator().MoveNext();

		public virtual SortDescriptionCollection SortDescriptions { get; } = new SortDescriptionCollection();

		public virtual bool Contains(object item) => IndexOf(item) >= 0;

		public virtual IDisposable DeferRefresh() => new Deferral();

		public virtual void Refresh()
		{
		}

		public virtual bool MoveCurrentTo(object item)
		{
			if (!Equals(item, m_currentItem))
			{
				CurrentChanging?.Invoke(this, new CurrentChangingEventArgs(false));
				m_currentItem = Contains(item) ? item : null;
				CurrentChanged?.Invoke(this, EventArgs.Empty);
			}
			return m_currentItem != null;
		}

		public virtual bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

		public virtual bool MoveCurrentToLast() => MoveCurrentToPosition(Count() - 1);

		public virtual bool MoveCurrentToNext() => MoveCurrentToPosition(CurrentPosition + 1);

		public virtual bool MoveCurrentToPrevious() => MoveCurrentToPosition(CurrentPosition - 1);

		public virtual bool MoveCurrentToPosition(int position)
		{
			var index = 0;
			foreach (var item in m_collection)
			{
				if (index++ == position)
				{
					return MoveCurrentTo(item);
				}
			}
			return MoveCurrentTo(null);
		}

		public IEnumerator GetEnumerator() => m_collection.GetEnumerator();

		private int IndexOf(object item)
		{
			var index = 0;
			foreach (var candidate in m_collection)
			{
				if (item != null && Equals(candidate, item))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		private int Count()
		{
			var count = 0;
			foreach (var item in m_collection)
			{
				count++;
			}
			return count;
		}

		private sealed class Deferral : IDisposable
		{
			public void Dispose()
			{
			}
		}
	}
}

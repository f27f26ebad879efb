// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace System.Windows.Data
{
	/// <summary>A view of a collection: its items that pass the filter, in the order of the custom sort, and a current item.</summary>
	public class CollectionView : ICollectionView, INotifyPropertyChanged
	{
		private readonly IEnumerable m_source;
		private Predicate<object> m_filter;
		private int m_currentPosition = -1;

		public CollectionView(IEnumerable collection)
		{
			m_source = collection ?? throw new ArgumentNullException(nameof(collection));
			if (collection is INotifyCollectionChanged changing)
				changing.CollectionChanged += (sender, e) => OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			if (Items.Any())
				m_currentPosition = 0;
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		public event CurrentChangingEventHandler CurrentChanging;

		public event EventHandler CurrentChanged;

		public CultureInfo Culture { get; set; }

		public IEnumerable SourceCollection => m_source;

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

		public SortDescriptionCollection SortDescriptions { get; } = new SortDescriptionCollection();

		public virtual bool CanSort => true;

		public virtual bool CanGroup => true;

		public ObservableCollection<GroupDescription> GroupDescriptions { get; } = new ObservableCollection<GroupDescription>();

		public ReadOnlyObservableCollection<object> Groups => null;

		public bool IsEmpty => !Items.Any();

		public int Count => Items.Count();

		public object CurrentItem => m_currentPosition >= 0 && m_currentPosition < Count ? Items.ElementAt(m_currentPosition) : null;

		public int CurrentPosition => m_currentPosition;

		public bool IsCurrentAfterLast => m_currentPosition >= Count;

		public bool IsCurrentBeforeFirst => m_currentPosition < 0;

		/// <summary>Gets the items of the view, in order.</summary>
		protected virtual IEnumerable<object> Items => m_source.Cast<object>().Where(PassesFilter);

		public static object NewItemPlaceholder { get; } = new object();

		public object GetItemAt(int index) => Items.ElementAt(index);

		public int IndexOf(object item) => Items.ToList().IndexOf(item);

		public bool PassesFilter(object item) => m_filter == null || m_filter(item);

		public bool Contains(object item) => Items.Contains(item);

		public virtual void Refresh()
		{
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public IDisposable DeferRefresh() => new Deferral(this);

		public bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

		public bool MoveCurrentToLast() => MoveCurrentToPosition(Count - 1);

		public bool MoveCurrentToNext() => MoveCurrentToPosition(m_currentPosition + 1);

		public bool MoveCurrentToPrevious() => MoveCurrentToPosition(m_currentPosition - 1);

		public bool MoveCurrentTo(object item) => MoveCurrentToPosition(Items.ToList().IndexOf(item));

		public bool MoveCurrentToPosition(int position)
		{
			if (position != m_currentPosition)
			{
				var changing = new CurrentChangingEventArgs();
				CurrentChanging?.Invoke(this, changing);
				if (changing.Cancel)
					return false;
				m_currentPosition = position;
				CurrentChanged?.Invoke(this, EventArgs.Empty);
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentItem)));
			}
			return CurrentItem != null;
		}

		public IEnumerator GetEnumerator() => Items.GetEnumerator();

		protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			// The current item stays current while it is in the view.
			CollectionChanged?.Invoke(this, args);
		}

		private sealed class Deferral : IDisposable
		{
			private readonly CollectionView m_view;

			public Deferral(CollectionView view)
			{
				m_view = view;
			}

			public void Dispose() => m_view.Refresh();
		}
	}
}

// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Windows.Data
{
	public abstract class CollectionViewGroup : INotifyPropertyChanged
	{
		private readonly ObservableCollection<object> m_items = new ObservableCollection<object>();

		protected CollectionViewGroup(object name)
		{
			Name = name;
			Items = new ReadOnlyObservableCollection<object>(m_items);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public object Name { get; }

		public ReadOnlyObservableCollection<object> Items { get; }

		public int ItemCount => m_items.Count;

		public abstract bool IsBottomLevel { get; }

		protected ObservableCollection<object> ProtectedItems => m_items;
	}
}

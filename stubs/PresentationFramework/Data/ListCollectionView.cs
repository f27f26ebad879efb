// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): the view of a list, which may
// be ordered by a comparer of its own.

using System.Collections;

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

		internal override IComparer Comparer => m_customSort ?? base.Comparer;
	}
}

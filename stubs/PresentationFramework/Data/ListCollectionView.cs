// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;

namespace System.Windows.Data
{
	public class ListCollectionView : CollectionView
	{
		public ListCollectionView(IList list)
			: base(list)
		{
		}

		public IComparer CustomSort { get; set; }
	}
}

// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): the default view of each
// collection, shared by everyone who asks for it.

using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace System.Windows.Data
{
	public class CollectionViewSource
	{
		private static readonly ConditionalWeakTable<object, ICollectionView> s_defaultViews = new ConditionalWeakTable<object, ICollectionView>();

		public static ICollectionView GetDefaultView(object source)
		{
			if (source == null)
				return null;
			if (source is ICollectionView view)
				return view;
			return s_defaultViews.GetValue(source, collection => collection is IList list ? new ListCollectionView(list) : new CollectionView((IEnumerable)collection));
		}
	}
}

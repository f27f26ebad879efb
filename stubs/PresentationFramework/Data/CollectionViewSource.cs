// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace System.Windows.Data
{
	public class CollectionViewSource
	{
		private static readonly ConditionalWeakTable<object, ICollectionView> s_defaultViews = new ConditionalWeakTable<object, ICollectionView>();

		/// <summary>
		/// The one view of a collection, as in WPF: a list gets a <see cref="ListCollectionView"/>.
		/// </summary>
		public static ICollectionView GetDefaultView(object source)
		{
			if (source == null)
			{
				return null;
			}
			lock (s_defaultViews)
			{
				return s_defaultViews.GetValue(source, s => s is IList list ? new ListCollectionView(list) : new CollectionView((IEnumerable)s));
			}
		}
	}
}

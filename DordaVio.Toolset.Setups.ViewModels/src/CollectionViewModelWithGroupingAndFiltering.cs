/*
 * Adds a text filter on top of grouping. Whenever the NameFilter reports a change, Items is
 * rebuilt from only those collection items whose filter string, taken through the supplied
 * delegate, the filter matches. The selection is cleared on each such rebuild.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;
using DordaVio;


namespace DordaVio.Toolset.Setups.ViewModels
{
	[SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class CollectionViewModelWithGroupingAndFiltering<TSetupElement, TCollectionItem, TCollectionItemViewModel> :
		CollectionViewModelWithGrouping<TSetupElement, TCollectionItem, TCollectionItemViewModel>
		where TSetupElement : SetupElement
		where TCollectionItem : SetupElement
		where TCollectionItemViewModel : ViewModelBase
	{
		private readonly Func<TCollectionItem, string> m_getFilterStringFromItem;

		public CollectionViewModelWithGroupingAndFiltering(
			TSetupElement setupElement,
			SmartCollection<TCollectionItem, TSetupElement> collection,
			Func<TSetupElement, TCollectionItem, TCollectionItemViewModel> createCollectionItemViewModel,
			Func<TCollectionItemViewModel, TCollectionItem> getItemFromViewModel,
			Func<TCollectionItemViewModel, string> getItemGroupFromViewModel,
			Action<TCollectionItemViewModel, string> setItemGroupFromViewModel,
			Func<TCollectionItem, string> getFilterStringFromItem)
			: base(setupElement, collection, createCollectionItemViewModel, getItemFromViewModel, getItemGroupFromViewModel, setItemGroupFromViewModel)
		{
			m_getFilterStringFromItem = getFilterStringFromItem;
			Filter = new NameFilter();
			Filter.FilterChanged += Filter_FilterChanged;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The handler is removed before base disposal, so the filter can no longer call
				// into this object once Items is null.
				Filter.FilterChanged -= Filter_FilterChanged;
			}
			base.Dispose(disposing);
		}

		public NameFilter Filter { get; private set; }

		void Filter_FilterChanged(object sender, EventArgs e)
		{
			FilterMathChannels();
		}

		private void FilterMathChannels()
		{
			// Items is emptied before SelectedItems, so the selection-change handlers already see
			// the empty list and recompute SelectedGroups as empty.
			Items.Clear();
			SelectedItems.Clear();
			// New view models are built only for matching items; the setup collection itself is
			// not modified.
			foreach (var item in Collection
				.Where(i => Filter.IsMatch(m_getFilterStringFromItem(i))))
			{
				var vmItem = CreateCollectionItemViewModel(SetupElement, item);
				Items.Add(vmItem);
			}
		}
	}
}

/*
 * Wraps a setup collection as a list of item view models with a selection, and rebuilds the whole
 * list whenever the collection reports a change. The constructor subscribes to the collection and
 * creates Items, SelectedItems and a default collection view over Items. It then builds the list
 * through the overridable UpdateItems. Before each rebuild, the collection handler records which
 * elements should come back selected: the newly added ones on Add, otherwise the elements behind
 * the current selection. Changes to SelectedItems reach subclasses through OnSelectedItemsChanged,
 * including changes raised while this constructor is still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Data;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
	public class CollectionViewModel<
		TSetupElement,
		TCollectionItem,
		TCollectionItemViewModel> :
		DisposableNotifyPropertyChangedBase
		where TSetupElement : SetupElement
		where TCollectionItem : SetupElement
		where TCollectionItemViewModel : ViewModelBase
	{
		/// <summary>
		/// Elements to select again after the next rebuild, matched by == against each collection
		/// item in UpdateItems. It is empty at construction, so the first build selects nothing.
		/// </summary>
		private List<TCollectionItem> m_selectedElements = new List<TCollectionItem>();

		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public CollectionViewModel(
			TSetupElement setupElement,
			SmartCollection<TCollectionItem, TSetupElement> collection,
			Func<TSetupElement, TCollectionItem, TCollectionItemViewModel> createCollectionItemViewModel,
			Func<TCollectionItemViewModel, TCollectionItem> getItemFromViewModel)
		{
			SetupElement = setupElement;
			Collection = collection;
			collection.CollectionChanged += collection_CollectionChanged;

			CreateCollectionItemViewModel = createCollectionItemViewModel;
			GetItemFromViewModel = getItemFromViewModel;

			Items = new ObservableCollection<TCollectionItemViewModel>();

			SelectedItems = new ResettableObservableCollection<TCollectionItemViewModel>();
			ItemsView = CollectionViewSource.GetDefaultView(Items);
			// This is subscribed before UpdateItems runs, so the Clear and Add calls in the first
			// build already reach OnSelectedItemsChanged before subclass constructors have set
			// their own fields.
			SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

			UpdateItems();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Collection.CollectionChanged -= collection_CollectionChanged;
				SelectedItems.CollectionChanged -= SelectedItems_CollectionChanged;
				foreach (var item in Items)
					item.Dispose();
				SelectedItems = null;
				Items = null;
			}
		}

		protected TSetupElement SetupElement { get; private set; }

		protected SmartCollection<TCollectionItem, TSetupElement> Collection { get; private set; }

		protected Func<TCollectionItemViewModel, TCollectionItem> GetItemFromViewModel { get; private set; }

		protected Func<TSetupElement, TCollectionItem, TCollectionItemViewModel> CreateCollectionItemViewModel { get; private set; }

		public ObservableCollection<TCollectionItemViewModel> Items { get; private set; }

		private void collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// Newly added elements replace the remembered selection, so after an add the
					// new items become the selected ones.
					m_selectedElements.Clear();
					foreach (TCollectionItem item in e.NewItems)
						m_selectedElements.Add(item);
					break;
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
				case NotifyCollectionChangedAction.Move:
				case NotifyCollectionChangedAction.Reset:
					m_selectedElements.Clear();
					// The selection is read through each view model's Element before the rebuild
					// disposes those view models.
					foreach (var item in SelectedItems.Select(i => i.Element))
					{
						var tCollectionItem = (TCollectionItem)item;
						m_selectedElements.Add(tCollectionItem);
					}
					break;
				default:
					throw new UnexpectedEnumValueException("Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
			}

			UpdateItems();
		}

#pragma warning disable 108,114
		protected virtual void UpdateItems()
		{
			// The selection is cleared first so that no disposed view model stays selected.
			SelectedItems.Clear();
			foreach (var item in Items)
				item.Dispose();
			Items.Clear();
			var selectedItems = new List<TCollectionItemViewModel>();
			foreach (var item in Collection)
			{
				var vm = CreateCollectionItemViewModel(SetupElement, item);
				Items.Add(vm);
				// E.g. with collection [a, b, c] and b remembered, three view models are built and
				// only b's is selected afterwards.
				if (m_selectedElements.Any(added => added == item))
					selectedItems.Add(vm);
			}

			if (selectedItems.Any())
			{
				foreach (var item in selectedItems)
					SelectedItems.Add(item);
			}
			else
			{
				// With nothing to restore, the view's current position goes to the first item,
				// unless Items is empty.
				if (Items.Any())
					ItemsView.MoveCurrentToFirst();
			}
		}
#pragma warning restore 108,114

		public ObservableCollection<TCollectionItemViewModel> SelectedItems { get; private set; }

		private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnSelectedItemsChanged(e);
		}

		protected virtual void OnSelectedItemsChanged(NotifyCollectionChangedEventArgs e) { }

		public ICollectionView ItemsView { get; private set; }

		/// <summary>
		/// The cast holds because the constructor always assigns a ResettableObservableCollection;
		/// after Dispose, SelectedItems is null.
		/// </summary>
		public void ResetSelectedItems()
		{
			((ResettableObservableCollection<TCollectionItemViewModel>)SelectedItems).Reset();
		}
	}
}

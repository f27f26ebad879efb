/*
 * Adds commands that move the selected items one place up or down in the underlying setup
 * collection. Each command maps the selected view models back to collection indices and checks the
 * boundary. It then swaps each item with its neighbour while one undo token from the setup is
 * held. After every selection change, UpdateCanMove enables or disables both commands from the
 * selected items' positions in Items and the collection's read-only flag.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
	public class CollectionViewModelWithPrioritization<
		TSetupElement,
		TCollectionItem,
		TCollectionItemViewModel> :
		CollectionViewModel<TSetupElement, TCollectionItem, TCollectionItemViewModel>
		where TSetupElement : SetupElement
		where TCollectionItem : SetupElement
		where TCollectionItemViewModel : ViewModelBase
	{
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		public CollectionViewModelWithPrioritization(
			TSetupElement setupElement,
			SmartCollection<TCollectionItem, TSetupElement> collection,
			Func<TSetupElement, TCollectionItem, TCollectionItemViewModel> createCollectionItemViewModel,
			Func<TCollectionItemViewModel, TCollectionItem> getItemFromViewModel)
			: base(setupElement, collection, createCollectionItemViewModel, getItemFromViewModel)
		{
			RaiseSelectedItemsPrioritiesCommand = new ParameterlessCommand(RaiseSelectedItemsPriorities);
			LowerSelectedItemsPrioritiesCommand = new ParameterlessCommand(LowerSelectedItemsPriorities);
		}

		protected override void OnSelectedItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnSelectedItemsChanged(e);

			// Both commands are still null when the base constructor raises selection events.
			if (RaiseSelectedItemsPrioritiesCommand != null && LowerSelectedItemsPrioritiesCommand != null)
			{
				UpdateCanMove();
			}
		}

		public ParameterlessCommand RaiseSelectedItemsPrioritiesCommand { get; private set; }

		private void RaiseSelectedItemsPriorities()
		{
			var indexes = SelectedItems
				.Select(vm => Collection.IndexOf(GetItemFromViewModel(vm)))
				.ToArray();

			// Ascending order is required. With selected indices 2 and 3, Swap(2,1) then Swap(3,2)
			// moves both up one place; the reverse order would carry the item from 3 up to 1 and
			// leave the item from 2 at 3.
			Array.Sort(indexes);

			// Nothing moves when the first selected item is already at index 0. An empty selection
			// relies on the command being disabled by UpdateCanMove.
			if (indexes[0] > 0)
			{
				using (var undoToken = this.SetupElement.Setup.GetUndoToken(Resources.UndoToken_RaisePriorities))
				{
					foreach (var index in indexes)
					{
						Collection.Swap(index, index - 1);
					}
				}
			}
		}

		public ParameterlessCommand LowerSelectedItemsPrioritiesCommand { get; private set; }

		private void LowerSelectedItemsPriorities()
		{
			var indexes = SelectedItems
				.Select(vm => Collection.IndexOf(GetItemFromViewModel(vm)))
				.ToArray();

			Array.Sort(indexes);
			// Descending order is needed for the same reason as when raising, so the lowest
			// selected item is swapped last.
			Array.Reverse(indexes);

			if (indexes[0] < Collection.Count - 1)
			{
				using (var undoToken = this.SetupElement.Setup.GetUndoToken(Resources.UndoToken_LowerPriorities))
				{
					foreach (var index in indexes)
					{
						Collection.Swap(index, index + 1);
					}
				}
			}
		}

		private void UpdateCanMove()
		{
			if (SelectedItems.Any() && !Collection.IsReadOnly)
			{
				// The selected item's index in the view model (which is sorted) determines if it can be moved.  For these
				// settings, the lower of the index's is used to determine if the items can be moved up, and the higher
				// index is used to determine if they can be moved down.
				var low = Items.Count;
				var high = -1;
				foreach (var item in SelectedItems)
				{
					var index = Items.IndexOf(item);
					low = low <= index ? low : index;
					high = high > index ? high : index;
				}

				// E.g. with five items and selections at indices 1 and 4, low is 1 and high is 4,
				// so raising stays enabled and lowering is disabled.
				RaiseSelectedItemsPrioritiesCommand.IsExecuteDisabled = low <= 0;
				LowerSelectedItemsPrioritiesCommand.IsExecuteDisabled = high == -1 || high >= Items.Count - 1;
			}
			else
			{
				RaiseSelectedItemsPrioritiesCommand.IsExecuteDisabled = true;
				LowerSelectedItemsPrioritiesCommand.IsExecuteDisabled = true;
			}
		}
	}
}

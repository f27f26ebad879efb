using System;
using System.Collections.Specialized;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Controls
{
	using BitField = DordaVio.Toolset.Setups.Channels.BitField;
	/// <summary>
	/// Provides a view model for bit fields.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldsViewModel : ViewModelBase
	{
		/// <summary>
		/// Initializes a new instance of <see cref="BitFieldsViewModel"/>.
		/// </summary>
		/// <param name="bitFieldChannel">The underlying bit field channel.</param>
		public BitFieldsViewModel(BitFieldChannel bitFieldChannel)
			: base(bitFieldChannel)
		{
			BitFieldChannel = bitFieldChannel;
			
			// The factory ignores the channel argument. The second lambda lets the collection map
			// a view model back to its bit field.
			BitFields = new CollectionViewModel<BitFieldChannel, BitField, BitFieldViewModel>(
				bitFieldChannel,
				bitFieldChannel.BitFields,
				(channel, field) => new BitFieldViewModel(field),
				viewModel => viewModel.BitField);
			
			// Subscribed after BitFields is created, because the handler uses BitFields.ItemsView.
			bitFieldChannel.BitFields.CollectionChanged += BitFields_CollectionChanged;
			
			AddBitFieldCommand = new ParameterlessCommand(AddBitField);
			RemoveBitFieldCommand = new ParameterCommand<BitFieldViewModel>(RemoveBitField);
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (BitFieldChannel != null)
				{
					// The unsubscribe goes through BitFieldChannel before it is cleared, as the
					// handler was attached to that channel's collection.
					BitFieldChannel.BitFields.CollectionChanged -= BitFields_CollectionChanged;
					BitFieldChannel = null;
				}
				
				if (BitFields != null)
				{
					BitFields.Dispose();
					BitFields = null;
				}
			}
			
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets a reference to the underlying <see cref="BitFieldChannel"/>.
		/// </summary>
		public BitFieldChannel BitFieldChannel { get; private set; }
		
		/// <summary>
		/// Gets the view models of the channel's bit fields.
		/// </summary>
		public CollectionViewModel<BitFieldChannel, BitField, BitFieldViewModel> BitFields { get; private set; }
		
		private void BitFields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// A newly added bit field becomes current, so the user sees it selected at
					// once.
					BitFields.ItemsView.MoveCurrentToLast();
					break;
				
				case NotifyCollectionChangedAction.Remove:
					// After removing the current item there is no current item; selection falls
					// back to the first field, or stays empty if none remain.
					if (BitFields.ItemsView.CurrentItem == null)
						BitFields.ItemsView.MoveCurrentToFirst();
					break;
				
				case NotifyCollectionChangedAction.Replace:
				case NotifyCollectionChangedAction.Move:
				case NotifyCollectionChangedAction.Reset:
					break;
				
				default:
					// Guards against action values outside the five defined ones; all known
					// actions are listed above.
					throw new UnexpectedEnumValueException("e.Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
			}
		}
		
		/// <summary>
		/// Gets a command that adds a bit field.
		/// </summary>
		public ParameterlessCommand AddBitFieldCommand { get; private set; }
		
		private void AddBitField()
		{
			// The name is made unique against the names already in the collection, built on the
			// resource prefix.
			string name = NumberedNameGenerator.Generate(Resources.Name_BitFieldPrefix, BitFields.Items.Select(x => x.BitField.Name));
			
			BitFieldChannel.BitFields.Add(name);
		}
		
		/// <summary>
		/// Gets a command that removes a bit field.
		/// </summary>
		public ParameterCommand<BitFieldViewModel> RemoveBitFieldCommand { get; private set; }
		
		private void RemoveBitField(BitFieldViewModel bitFieldVM)
		{
			BitFieldChannel.BitFields.Remove(bitFieldVM.BitField);
		}
	}
}

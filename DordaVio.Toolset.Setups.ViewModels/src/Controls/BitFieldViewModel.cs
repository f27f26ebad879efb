using System;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Controls
{
	using BitField = DordaVio.Toolset.Setups.Channels.BitField;
	using BitFieldEntry = DordaVio.Toolset.Setups.Channels.BitFieldEntry;
	/// <summary>
	/// Provides a view model for bit fields.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldViewModel : ViewModelBase
	{
		private string m_maskedBits;
		
		/// <summary>
		/// Initializes a new instance of <see cref="BitFieldViewModel"/>.
		/// </summary>
		/// <param name="bitField">The underlying bit field.</param>
		public BitFieldViewModel(BitField bitField)
			: base(bitField)
		{
			BitField = bitField;
			// Detached in Dispose; otherwise the bit field would keep this view model alive.
			BitField.BitmaskChanged += BitField_BitmaskChanged;
			
			Entries = new CollectionViewModel<BitField, BitFieldEntry, BitFieldEntryViewModel>(
				bitField,
				bitField.Entries,
				(bf, entry) => new BitFieldEntryViewModel(entry),
				viewModel => viewModel.BitFieldEntry);
			
			AddBitFieldEntryCommand = new ParameterlessCommand(AddBitFieldEntry);
			RemoveBitFieldEntryCommand = new ParameterCommand<BitFieldEntry>(RemoveBitFieldEntry);
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Entries is not disposed here, unlike BitFields in BitFieldsViewModel.
				BitField.BitmaskChanged -= BitField_BitmaskChanged;
			}
			
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets a reference to the underlying <see cref="BitField"/>.
		/// </summary>
		public BitField BitField { get; private set; }
		
		/// <summary>
		/// Gets the view models of the bit field's entries.
		/// </summary>
		public CollectionViewModel<BitField, BitFieldEntry, BitFieldEntryViewModel> Entries { get; private set; }
		
		/// <summary>
		/// Get a masked binary string.
		/// </summary>
		public string MaskedBits
		{
			get
			{
				// Computed lazily and cached; a bitmask change sets it back to null to force a
				// rebuild on the next read.
				if (m_maskedBits == null)
				{
					var list = new System.Collections.Generic.List<string>();
						
					// GetBytes returns little-endian bytes on the platforms .NET Framework runs
					// on; reversing puts the most significant byte first. A 16-bit mask of 0x0105
					// gives "00000001  00000101".
					foreach (var value in Enumerable.Reverse(BitConverter.GetBytes(BitField.Bitmask)))
						list.Add(Convert.ToString(value, 2).PadLeft(8, '0'));
					
					// Bytes are separated by two spaces.
					m_maskedBits = String.Join("  ", list);
				}
				
				return m_maskedBits;
			}
			private set
			{
				if (m_maskedBits != value)
				{
					m_maskedBits = value;
					// Setting null raises the change, so bindings read again and trigger the
					// recomputation.
					OnPropertyChanged(() => MaskedBits);
				}
			}
		}
		
		private void BitField_BitmaskChanged(object sender, EventArgs e)
		{
			// Clear the masked bits.
			MaskedBits = null;
		}
		
		/// <summary>
		/// Gets a command that adds a bit field entry.
		/// </summary>
		public ParameterlessCommand AddBitFieldEntryCommand { get; private set; }
		
		private void AddBitFieldEntry()
		{
			// Uniqueness is checked only within this bit field's entries.
			string name = NumberedNameGenerator.Generate(Resources.Name_BitFieldEntryPrefix, BitField.Entries.Select(x => x.Name));
			
			BitField.Entries.Add(name);
		}
		
		/// <summary>
		/// Gets a command that removes a bit field entry.
		/// </summary>
		public ParameterCommand<BitFieldEntry> RemoveBitFieldEntryCommand { get; private set; }
		
		private void RemoveBitFieldEntry(BitFieldEntry bitFieldEntry)
		{
			BitField.Entries.Remove(bitFieldEntry);
		}
	}
}

using System;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Controls
{
	using BitFieldEntry = DordaVio.Toolset.Setups.Channels.BitFieldEntry;
	/// <summary>
	/// Provides a view model for bit field entries.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class BitFieldEntryViewModel : ViewModelBase
	{
		/// <summary>
		/// The entry is both the error source passed to the base and the exposed model; its
		/// collection view model uses this property to map the view model back to its entry.
		/// </summary>
		internal BitFieldEntryViewModel(BitFieldEntry entry)
			: base(entry)
		{
			BitFieldEntry = entry;
		}
		
		/// <summary>
		/// Gets a reference to the underlying <see cref="BitFieldEntry"/>.
		/// </summary>
		public BitFieldEntry BitFieldEntry { get; private set; }
	}
}

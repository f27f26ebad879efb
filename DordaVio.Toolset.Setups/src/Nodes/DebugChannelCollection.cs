using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Collection of debug channels
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class DebugChannelCollection : SetupElementCollection<DebugChannel, DebugChannelsNode>
	{
		/// <summary>
		/// Only instantiate collection in the Setups assembly
		/// </summary>
		internal DebugChannelCollection()
			: base( true )
		{
		}

		/// <summary>
		/// Add a new debug channel
		/// </summary>
		/// <param name="name">Name for the channel</param>
		/// <param name="quantity">Quantity that the channel will hold</param>
		/// <param name="dataType">Data type of the channel</param>
		/// <param name="rate">Rate in hz the channel will be sampled at</param>
		public void Add( string name, DordaVio.Quantity quantity, DataType dataType, int rate )
		{
			// Both overloads check read-only before opening an undo token, so a refused add leaves
			// no undo entry.
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			// The undo description uses the invariant culture so its text does not vary with the
			// user's locale.
			using ( UndoRedoToken undoRedoToken = GetUndoToken( string.Format( CultureInfo.InvariantCulture, "Debug Channel \"{0}\" added", name ) ) )
			{
				DebugChannel newChannel = new DebugChannel( name, quantity, dataType, rate );
				// The channel is locked before it enters the collection, so it is never seen in
				// the collection in an unlocked state.
				newChannel.Lock();
				AddItem( newChannel );
			}
		}

		/// <summary>
		/// Add a new debug channel
		/// </summary>
		/// <param name="name">Name of the channel</param>
		/// <param name="userUnit">Unit the data will be entered in</param>
		/// <param name="dataType">Data type of the channel</param>
		/// <param name="rate">Rate in Hz the channel will sample at</param>
		public void Add( string name, string userUnit, DataType dataType, int rate )
		{
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			using ( UndoRedoToken undoRedoToken = GetUndoToken( string.Format( CultureInfo.InvariantCulture, "Debug Channel \"{0}\" added", name ) ) )
			{
				// This overload takes a user unit string in place of a quantity; otherwise it
				// follows the same lock-then-add sequence.
				DebugChannel newChannel = new DebugChannel( name, userUnit, dataType, rate );
				newChannel.Lock();
				AddItem( newChannel );
			}
		}

		/// <summary>
		/// Get the name of the element inside the collection
		/// </summary>
		/// <param name="item">Item to add the name for</param>
		/// <returns>The name to add</returns>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override string GetChildName( DebugChannel item )
		{
			return item.Name;
		}
	}
}

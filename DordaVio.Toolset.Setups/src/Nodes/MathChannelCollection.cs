using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Collection of Math Channels
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class MathChannelCollection : SetupElementCollection<MathChannel, MathNode>
	{
		/// <summary>
		/// Only instantiate this collection from within the Setups assembly
		/// </summary>
		internal MathChannelCollection( int maximumChannels )
			: base( true )
		{
			MaximumChannels = maximumChannels;
		}

		/// <summary>
		/// Types of math channel available
		/// </summary>
		public static IEnumerable<Guid> Types
		{
			get
			{
				return SetupElementFactory<MathChannel>.ElementTypeIdentifiers;
			}
		}

		/// <summary>
		/// Get the display name for a math channel of the specified type
		/// </summary>
		/// <param name="channelType">Type to get name for</param>
		/// <returns>Name of the type</returns>
		public static string GetDisplayNameForType( Guid channelType )
		{
			return SetupElementFactory<MathChannel>.GetElementName( channelType );
		}

		/// <summary>
		/// Add a new math channel
		/// </summary>
		/// <param name="name">Name of the channel</param>
		/// <param name="channelType">Type of the math channel to create</param>
		/// <returns></returns>
		public MathChannel Add( string name, Guid channelType )
		{
			// An empty name is refused as well as null, both with ArgumentNullException.
			if ( string.IsNullOrEmpty( name ) )
			{
				throw new ArgumentNullException( "name" );
			}

			// Name is checked before read-only, so a bad name fails first even on a read-only
			// collection.
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			MathChannel newChannel;
			// The element is created, named and added inside one undo token, so undoing removes
			// the whole add.
			using ( UndoRedoToken undoRedoToken = GetUndoToken( string.Format( CultureInfo.InvariantCulture, NodeResources.AddMathChannelUndoToken, name ) ) )
			{
				// The element type is given by its Guid; valid values are those listed by Types.
				newChannel = SetupElementFactory<MathChannel>.Create( channelType );
				newChannel.Name = name;
				// New channels are placed in the default math channel group; imported channels
				// keep whatever group they were saved with.
				newChannel.Group = ChannelResources.DefaultMathChannelGroup;
				AddItem( newChannel );
			}
			return newChannel;
		}

		/// <summary>
		/// Remove the specified math channels
		/// </summary>
		/// <param name="channels">Channels to remove</param>
		[SuppressMessage( "Microsoft.Design", "CA1002:DoNotExposeGenericLists" )]
		public void RemoveChannels( List<MathChannel> channels )
		{
			// Removal runs without a separate undo token here.
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			RemoveItemRange( channels );
		}

		/// <summary>
		/// Import a math channel from a file
		/// </summary>
		/// <param name="reader">File containing math channel information</param>
		/// <returns></returns>
		public MathChannel Import( BinaryReader reader )
		{
			if ( reader == null )
			{
				throw new ArgumentNullException( "reader" );
			}
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			MathChannel newChannel;
			using ( GetUndoToken( NodeResources.ImportMathChannelUndoToken ) )
			{
				newChannel = SetupElementFactory<MathChannel>.Import( reader );
				AddItem( newChannel );
			}
			return newChannel;
		}

		/// <summary>
		/// Import math channels from an array of files
		/// </summary>
		/// <param name="readers">Files containing math channel information</param>
		public void Import( IEnumerable<BinaryReader> readers )
		{
			// An empty sequence is refused like null. The sequence is walked twice, once to check
			// it and once to import, so it must yield the same readers both times.
			if ( readers == null || !readers.Any() )
			{
				throw new ArgumentNullException( "readers" );
			}
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			using ( UndoRedoToken undoRedoToken = GetUndoToken( NodeResources.ImportMathChannelsUndoToken ) )
			{
				// All channels are read before any are added, so a read failure adds none of them;
				// the batch is added in one range under a single undo token.
				List<MathChannel> importedChannels = new List<MathChannel>();
				foreach ( BinaryReader reader in readers )
				{
					importedChannels.Add(  SetupElementFactory<MathChannel>.Import( reader ) );
				}
				AddItemRange( importedChannels );
			}
		}


		/// <summary>
		/// The maximum number of channels allowed
		/// </summary>
		public int MaximumChannels
		{
			// The maximum is stored here but no add or import in this class checks against it.
			get;
			private set;
		}

		/// <summary>
		/// Get the name of the element inside the collection
		/// </summary>
		/// <param name="item">Item to add the name for</param>
		/// <returns>The name to add</returns>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override string GetChildName( MathChannel item )
		{
			return item.Name;
		}
	}
}

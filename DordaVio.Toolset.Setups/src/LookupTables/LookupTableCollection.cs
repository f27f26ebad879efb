/*
 * Holds the lookup tables under a lookup tables node and adds, removes or imports them. Adding by
 * name and both import paths run inside an undo token, so each of them becomes a single undoable
 * step. During import, an IOException that reports a too-new persistence version is caught, the
 * affected table is skipped, and one error box is shown after the token has closed. Any other
 * IOException propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Libraries;
using Xceed.Wpf.Toolkit;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>Represents a collection of <see cref="LookupTable"/> instances.</summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
	public sealed class LookupTableCollection : SetupElementCollection<LookupTable, LookupTablesNode>
	{
		/// <summary>Initializes a new instance of the <see cref="LookupTableCollection"/> class.</summary>
		internal LookupTableCollection() : base( true ) { }

		public LookupTable Add( string name )
		{
			// An empty name is rejected the same way as null, with ArgumentNullException.
			if( string.IsNullOrEmpty( name ) ) throw new ArgumentNullException( nameof(name) );

			if( IsReadOnly )
			{
				throw new NotEditableException();
			}
			LookupTable lut;

			using( UndoRedoToken token = GetUndoToken( string.Format( CultureInfo.InvariantCulture, LookupTablesResources.Undo_AddLookupTable, name ) ) )
			{
				// The first registered type identifier chooses which factory builds the table. The
				// name is set before AddItem, so the collection sees the final name when the table
				// is added.
				lut = SetupElementFactory<LookupTable>.Create( SetupElementFactory<LookupTable>.ElementTypeIdentifiers.First() );
				lut.Name = name;

				AddItem( lut );
			}

			return lut;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1002:DoNotExposeGenericLists" )]
		public void RemoveLookupTables( List<LookupTable> lookupTables )
		{
			if( IsReadOnly )
			{
				throw new NotEditableException();
			}

			RemoveItemRange( lookupTables );
		}

		
		#region Copy, Import and Export

		public void Import( BinaryReader reader )
		{
			if( reader == null ) throw new ArgumentNullException( nameof(reader) );
			if( IsReadOnly )
			{
				throw new NotEditableException();
			}

			bool newVersionErrorEncountered = false;
			// Only a too-new version is swallowed. The flag defers the message box until the using
			// block has disposed the undo token.
			using( UndoRedoToken token = GetUndoToken( LookupTablesResources.Undo_ImportLookupTable ) )
			{
				try
				{
					AddItem( SetupElementFactory<LookupTable>.Import( reader ) );
				}
				catch( IOException exception )
				{
					if( exception.Message == Properties.Resources.PersistenceVersionTooNew )
					{
						newVersionErrorEncountered = true;
					}
					else
					{
						throw;
					}
				}
			}

			if( newVersionErrorEncountered )
			{
				Xceed.Wpf.Toolkit.MessageBox.Show( 
					MetadataSpecificApp.Current.MainWindowHandle,
					string.Format( CultureInfo.CurrentCulture, Properties.Resources.ErrorPersistenceVersionTooNew, LookupTablesResources.Name_LookupTableType ), 
					ApplicationDetails.ApplicationName,
					MessageBoxButton.OK,
					MessageBoxImage.Error );
			}
		}

		/// <summary>
		/// Rejects both a null sequence and an empty one with ArgumentNullException.
		/// </summary>
		public void Import( IEnumerable<BinaryReader> readers )
		{
			if( readers == null || !readers.Any() )
			{
				throw new ArgumentNullException( nameof(readers) );
			}
			if( IsReadOnly )
			{
				throw new NotEditableException();
			}

			bool newVersionErrorEncountered = false;
			{
				using( UndoRedoToken token = GetUndoToken( LookupTablesResources.Undo_ImportLookupTables ) )
				{
					// Tables are gathered first and then added in one range. With three readers
					// where the second is too new, two tables are added and one plural message
					// appears. Any other IOException leaves the loop before anything is added.
					var lookupTables = new List<LookupTable>();
					foreach( BinaryReader reader in readers )
					{
						try
						{
							lookupTables.Add( SetupElementFactory<LookupTable>.Import( reader ) );
						}
						catch( IOException exception )
						{
							if( exception.Message == Properties.Resources.PersistenceVersionTooNew )
							{
								newVersionErrorEncountered = true;
							}
							else
							{
								throw;
							}
						}
					}

					if( lookupTables.Any() )
					{
						AddItemRange( lookupTables );
					}
				}
			}

			if( newVersionErrorEncountered )
			{
				Xceed.Wpf.Toolkit.MessageBox.Show( 
					MetadataSpecificApp.Current.MainWindowHandle,
					string.Format( CultureInfo.CurrentCulture, Properties.Resources.ErrorPersistenceVersionTooNewPlural, LookupTablesResources.LookupTableTypeNamePlural ), 
					ApplicationDetails.ApplicationName,
					MessageBoxButton.OK,
					MessageBoxImage.Error );
			}
		}

		#region SetupElementCollection implementation

		/// <summary>
		/// Uses the same first factory type identifier as Add(string).
		/// </summary>
		protected override LookupTable CreateItem()
		{
			return SetupElementFactory<LookupTable>.Create( SetupElementFactory<LookupTable>.ElementTypeIdentifiers.First() );
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override string GetChildName( LookupTable item )
		{
			return item.Name;
		}

		#endregion SetupElementCollection implementation

		#endregion Copy, Import and Export
	}
}

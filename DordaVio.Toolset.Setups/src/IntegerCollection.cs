using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Dbc;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  /// ObservableCollection of <see cref="int" />'s that includes some additional
  /// semantics specifically useful for use in <see cref="SetupElement" />'s.
  /// </summary>
  /// <typeparam name="TSetupElement">
  /// The <see cref="SetupElement" /> that this collection belongs to.
  /// </typeparam>
  [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
  public class IntegerCollection<TSetupElement> : SmartCollection<int, TSetupElement>
    where TSetupElement : SetupElement
  {
    #region Constructors

    /// <summary>
    /// Constructs a new instance of the integer collection.
    /// </summary>
    public IntegerCollection()
      : base( false, null )
    {
    }

    /// <summary>
    /// Constructs a new instance of the integer collection.
    /// </summary>
    /// <param name="onCollectionChanged">
    /// Action to invoke when any item is added, removed, or moved.
    /// </param>
    public IntegerCollection( Action<NotifyCollectionChangedEventArgs> onCollectionChanged )
      : base( false, onCollectionChanged )
    {
    }

    #endregion

    #region Interface

    /// <summary>
    /// Adds <paramref name="item" /> to the collection.
    /// </summary>
    /// <param name="item">
    /// The <see cref="int" /> to add to the collection.
    /// </param>
    public void Add( int item )
    {
      // The read-only check comes before the add, so a locked collection is never modified.
      if( IsReadOnly ) { throw new NotEditableException(); }
      base.AddItem( item );
    }

    /// <summary>
    /// Adds the specified items to the collection.
    /// </summary>
    /// <param name="items">
    /// The items to be added.
    /// </param>
    public void AddRange( IEnumerable<int> items )
    {
      #region Argument Checks

      // Null is reported before the read-only state is checked.
      if( items == null ) { throw new ArgumentNullException( "items" ); }

      if( IsReadOnly ) { throw new NotEditableException(); }

      #endregion

      // The sequence is materialised once, so a lazy source is enumerated a single time. The whole
      // batch then goes to the base in one call.
      base.AddItemRange( items.ToList() );
    }

    #endregion

    #region Overridable Members

    /// <summary>
    /// Reads an <see cref="int" /> from a collection when the collection is deserialized.
    /// </summary>
    /// <param name="reader">
    /// The <see cref="BinaryReader" /> from which the <see cref="int" />
    /// should be read.
    /// </param>
    /// <returns>
    /// The deserialized <see cref="int" />.
    /// </returns>
    [SuppressMessage(
      "Microsoft.Design",
      "CA1062:Validate arguments of public methods",
      MessageId = "0"
      )]
    protected override Int32 ReadItem( BinaryReader reader )
    {
      // Each item is a fixed four-byte little-endian Int32. This must stay matched to WriteItem,
      // or every later item in the stream is misread.
      return reader.ReadInt32();
    }

    /// <summary>
    /// Writes an <see cref="int" /> to a collection when the collection is serialized.
    /// </summary>
    /// <param name="writer">
    /// The <see cref="BinaryWriter" /> to which the <see cref="int" />
    /// should be written.
    /// </param>
    /// <param name="item">
    /// The <see cref="int" /> to be serialized.
    /// </param>
    [SuppressMessage(
      "Microsoft.Design",
      "CA1062:Validate arguments of public methods",
      MessageId = "0"
      )]
    protected override void WriteItem( BinaryWriter writer, int item )
    {
      // The counterpart of ReadItem, writing four bytes per item.
      writer.Write( item );
    }

    #endregion
  }
}

namespace DordaVio.Toolset.Setups {
  using System.IO;
  using std = System;

  /// <summary>
  /// Represents a smart collection of properties for a <see cref="SetupElement" /> type that has a fixed set of child elements.
  /// </summary>
  /// <typeparam name="TData">The type of the data provider for the data.</typeparam>
  /// <typeparam name="TSetupElement">Type of the setup element.</typeparam>
  /// <typeparam name="TIdentifier">The type that serves as an identifier for individual items.</typeparam>
  /// <remarks>
  /// <para>
  /// This class differs from the conventional <see cref="SmartCollection{TData, TSetupElement}"/> in that it does not
  /// support adding or removing items. However, the items themselves can still be edited.
  /// </para>
  /// <para>
  /// Since items cannot be added or removed, there is no validation in this class.
  /// </para>
  /// </remarks>
  public abstract class FixedContentSetupElementCollection<TData, TSetupElement, TIdentifier> : SmartCollection<TData, TSetupElement>
    where TData : SetupElement
    where TSetupElement : SetupElement
    where TIdentifier : System.IEquatable<TIdentifier> {
    /// <summary>
    /// When overridden in derived classes, gets the identifier of the specified <paramref name="item"/>.
    /// </summary>
    /// <param name="item">The item whose identifier to retrieve.</param>
    /// <returns>The retrieved identifier.</returns>
    protected abstract TIdentifier GetIdentifier(TData item);
    /// <summary>
    /// When overridden in derived classes, reads an identifier from the specified <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">When this method returns, for successful execution has advanced the <see cref="BinaryReader.BaseStream"/>
    /// position of <paramref name="reader"/> by the number of bytes that make up the identifier.</param>
    /// <returns>The read identifier.</returns>
    protected abstract TIdentifier ReadIdentifier(BinaryReader reader);
    /// <summary>
    /// When overridden in derived classes, writes in identifier.
    /// </summary>
    /// <param name="id">The identifier to write.</param>
    /// <param name="writer">When successful, has writen the identifier to <paramref name="writer"/> and has advanced the
    /// <see cref="BinaryWriter.BaseStream"/> position by the number of bytes that make up the identifier.</param>
    protected abstract void WriteIdentifier(TIdentifier id, BinaryWriter writer);

    /// <summary>
    /// Initializes a new instance of the <see cref="FixedContentSetupElementCollection{TData, TSetupElement, TIdentifier}" /> class.
    /// </summary>
    protected FixedContentSetupElementCollection() : base(false, null) {
      // Locking in every constructor keeps items from being added or removed after construction;
      // only the existing items can be edited.
      Lock();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FixedContentSetupElementCollection{TData, TSetupElement, TIdentifier}" /> class.
    /// </summary>
    /// <param name="childrenHaveNames">A value indicating whether the items in this property can be accessed by name.</param>
    protected FixedContentSetupElementCollection(bool childrenHaveNames) : base(childrenHaveNames, null) {
      Lock();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FixedContentSetupElementCollection{TData, TSetupElement, TIdentifier}" /> class.
    /// </summary>
    /// <param name="childrenHaveNames">A value indicating whether the items in this property can be accessed by name.</param>
    /// <param name="onCollectionChanged">The method to execute whenever the collection changes.</param>
    /// <exception cref="ArgumentNullException"><paramref name="onCollectionChanged"/> is <c>null</c>.</exception>
    protected FixedContentSetupElementCollection(bool childrenHaveNames, std::Action<std::Collections.Specialized.NotifyCollectionChangedEventArgs> onCollectionChanged)
      : base(childrenHaveNames, onCollectionChanged) {
      // This check runs after the base constructor has already received the callback, so a null
      // callback is still handed to the base before the exception is thrown.
      if (onCollectionChanged == null) throw new std::ArgumentNullException("onCollectionChanged");
      Lock();
    }

    /// <summary>
    /// When overriden in derived classes, determines whether <paramref name="data"/> should be persisted.
    /// </summary>
    /// <param name="data">The potential item to persist</param>
    /// <returns><c>true</c> if the data should be persisted; otherwise <c>false</c>.</returns>
    protected virtual bool ShouldPersistItem(TData data) {
      return true;
    }

    /// <summary>
    /// Returns default(TData), which is null for these reference types, when no item has a matching
    /// identifier. Callers must treat that as "skip this entry", not as an error.
    /// </summary>
    private TData LocateItem(TIdentifier id) {
      // In the event that the data is not found, we simply revert to skipping the data for now.
      var foundItem = default(TData);
      // Find the data in this collection.
      foreach (var item in this)
        if (id.Equals(GetIdentifier(item))) {
          foundItem = item;
          break;
        }
      return foundItem;
    }

    /// <summary>
    /// Reads an item from the specified reader.
    /// </summary>
    /// <param name="reader">A <see cref="BinaryReader" /> that reads from underlying stream and can be set to support arbitrary encoded strings.</param>
    /// <returns>The loaded item or <c>null</c> if the item could not be found in the collection.</returns>
    /// <seealso cref="SetupElement.Load"/>
    protected sealed override TData ReadItem(BinaryReader reader) {
      // On-disk record layout is: identifier, then a bool, then (if the bool is true) an int32
      // byte count followed by exactly that many bytes of item data. This must mirror WriteItem.
      var name = ReadIdentifier(reader);
      var byteLength = reader.ReadBoolean();
      // The lookup happens before the length is read, so the item is resolved even when no data
      // follows.
      var foundItem = LocateItem(name);
      // When the flag is false, nothing else belongs to this record and the item keeps its current
      // in-memory state.
      if (byteLength) {
        var itemLength = reader.ReadInt32();
        // A negative length cannot come from WriteItem, because WriteItem writes the number of
        // bytes that were persisted, so it is treated as corruption.
        if (itemLength < 0) throw new IOException(DordaVio.Toolset.Setups.Properties.Resources.PersistenceStreamCorrupt);
        var startPosition = reader.BaseStream.Position;
        if (foundItem != null) {
          foundItem.Load(reader);
          // Make sure that we actually read item correctly by comparing stream positions.
          if (reader.BaseStream.Position != startPosition + itemLength)
            throw new IOException(string.Format(std::Globalization.CultureInfo.CurrentCulture, DordaVio.Toolset.Setups.Properties.Resources.InsufficientDataRead, foundItem));
        } else
          // If foundItem is null, we have no way to persist the read item, so we need to advance the underlying stream
          // to the next item in the stream; otherwise the stream will not be read correctly.
          reader.BaseStream.Position = startPosition + itemLength;
      }
      // Null is returned when the identifier is unknown. The data has already been skipped, so the
      // next record still starts at the right position.
      return foundItem;
    }

    /// <summary>
    /// Writes an item to the specified writer.
    /// </summary>
    /// <param name="writer">The item to persist to the writer.</param>
    /// <param name="item">The <see cref="BinaryWriter" /> that writes to the underlying stream and supports arbitrary encoded strings.</param>
    /// <seealso cref="SetupElement.Persist"/>
    protected sealed override void WriteItem(BinaryWriter writer, TData item) {
      // The identifier is always written, even for items whose data is not persisted, so every
      // item in the collection leaves a record in the stream.
      WriteIdentifier(GetIdentifier(item), writer);

      if (ShouldPersistItem(item)) {
        // First Write: we write a boolean flag indicating to the Read method whether to expect the size
        // or of the item's data or not.
        writer.Write(true);
        // serialize the size so the data can be skipped over if the setup element type is not found
        var beforeSizeSerialization = writer.BaseStream.Position;
        // A placeholder int32 is written here and back-patched once the item's real size is known.
        // For example, if Persist writes 37 bytes, this slot ends up holding 37.
        writer.Write(0);
        // serialize the item
        var startPosition = writer.BaseStream.Position;
        item.Persist(writer);
        var endPosition = writer.BaseStream.Position;
        // This back-patch needs a seekable stream. The position is restored afterwards so later
        // writes append after the item's data.
        writer.BaseStream.Position = beforeSizeSerialization;
        // The cast to int limits a single item's data to int.MaxValue bytes.
        writer.Write((int)(endPosition - startPosition));
        writer.BaseStream.Position = endPosition;
      } else {
        // As recommended above we write a boolean flag indicating to the Read method whether to expect the size
        // of the item's data. Since here we choose not to include the item's data, we correspondingly indicate
        // the absence of the file size.
        writer.Write(false);
      }
    }

    /// <summary>
    /// Converts the specified child data into the <typeparamref name="TData" /> type it represents.
    /// </summary>
    /// <param name="child">The child data to convert.</param>
    /// <returns>The provided child element converted into a <typeparamref name="TData" />.</returns>
    protected sealed override TData GetDataFromSetupElement(SetupElement child) {
      // Returns null when the child is not a TData, rather than throwing.
      return child as TData;
    }

    /// <summary>
    /// Adds the specified loaded items to this collection.
    /// </summary>
    /// <param name="newItems"></param>
    protected sealed override void AddLoadedItems(System.Collections.Generic.List<TData> newItems) {
      // do nothing since we're not adding items to this collection
    }

    /// <summary>
    /// Prepares this collection for loading.
    /// </summary>
    protected override void PrepareForLoad() { }
  }
}

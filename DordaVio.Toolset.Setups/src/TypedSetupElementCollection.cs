using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a smart collection for typed <see cref="SetupElement"/> instances.
    /// </summary>
    /// <typeparam name="TData">The type of data setup element, which is the type of value 
    /// stored in the collection.</typeparam>
    /// <typeparam name="TSetupElement">The type of setup element, which is the parent type
    /// all children must derive from.</typeparam>
    public abstract class TypedSetupElementCollection<TData, TSetupElement> : SmartCollection<TData, TSetupElement>
        where TData : SetupElement
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Gets the persistence type for the specified setup element.
        /// </summary>
        /// <param name="item">The setup element to get its persistence type.</param>
        /// <returns>The persistence type of the specified setup element.</returns>
        protected abstract Guid GetPersistenceType(TData item);

        /// <summary>
        /// Creates an item of the specified type.
        /// </summary>
        /// <param name="type">The type of element to create.</param>
        /// <returns>A newly created setup element of the specified type.</returns>
        protected abstract TData CreateItem(Guid type);

        /// <summary>
        /// Initializes an instance of the <see cref="TypedSetupElementCollection{TData,TSetupElement}"/> class.
        /// </summary>
        protected TypedSetupElementCollection()
            : base(false, null)
        { }

        /// <summary>
        /// Initializes an instance of the <see cref="TypedSetupElementCollection{TData,TSetupElement}"/> class.
        /// </summary>
        /// <param name="childrenHaveNames">
        /// true if all children MUST have a non-null/non-empty name; otherwise, false.</param>
        protected TypedSetupElementCollection(bool childrenHaveNames)
            : base(childrenHaveNames, null)
        { }

        /// <summary>
        /// Initializes an instance of the <see cref="TypedSetupElementCollection{TData,TSetupElement}"/> class.
        /// </summary>
        /// <param name="childrenHaveNames">
        /// true if all children MUST have a non-null/non-empty name; otherwise, false.</param>
        /// <param name="onCollectionChanged">The delegate invoked to report if 
        /// the collection has changed.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="onCollectionChanged"/> is <see langword="null" />.</exception>
        protected TypedSetupElementCollection(bool childrenHaveNames, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(childrenHaveNames, onCollectionChanged)
        {
            // The base class accepts null for this delegate, and the other constructors pass null;
            // only this overload insists on a handler.
            if (onCollectionChanged == null)
                throw new ArgumentNullException(nameof(onCollectionChanged));
        }

        /// <summary>
        /// Validates whether the specified item should be persisted.
        /// </summary>
        /// <param name="data">The item to validate.</param>
        /// <returns>true if the item should be persisted; otherwise, false.</returns>
        protected virtual bool ShouldPersistItem(TData data)
        {
            // always persist, so that unnamed elements such as
            // digital/analog debug channels are stored as well
            return true;
        }

        /// <summary>
        /// Reads an item previously persisted from the specified <see cref="BinaryReader"/>.
        /// </summary>
        /// <param name="reader">Binary reader to read contents from.</param>
        /// <returns>Newly constructed instance of type <typeparamref name="TData"/> with
        /// state presently saved in the <paramref name="reader"/>.</returns>
        protected sealed override TData ReadItem(BinaryReader reader)
        {
            // read type
            var typeGuid = reader.ReadGuid();
            // Record layout is: type Guid, persist flag, then (only when the flag is true) an
            // Int32 content length followed by exactly that many content bytes.
            var isPersisting = reader.ReadBoolean();
            // find the type we should construct
            var data = this.CreateItem(typeGuid);

            // When the flag is false nothing else was written for this record, so the item comes
            // back as created, without any loaded state.
            if (isPersisting)
            {
                // read the stored data size
                var count = reader.ReadInt32();

                // Only a negative size is rejected; an element whose Persist writes no bytes is
                // stored with a size of zero and read back.
                if (count < 0)
                    throw new IOException(Resources.PersistenceStreamCorrupt);

                // The content starts here; together with count this gives the exact end offset,
                // e.g. position 40 and count 12 means the next record starts at 52.
                var position = reader.BaseStream.Position;                

                // A null from CreateItem means an unrecognised type Guid; the stored length lets
                // the reader skip that content and still read the records after it.
                if (data != null)
                {
                    // load the element
                    data.Load(reader);

                    // validate
                    if (reader.BaseStream.Position != position + count)
                        throw new IOException(string.Format(CultureInfo.CurrentCulture,
                            Resources.InsufficientDataRead, data));
                }
                else // move the "cursor" aside the element (unknown to us)
                    reader.BaseStream.Position = position + count;
            }

            // May be null for an unknown type, and the caller has to cope with that.
            return data;
        }

        /// <summary>
        /// Writes the specified item to the specified <see cref="BinaryWriter"/>.
        /// </summary>
        /// <param name="writer">The writer to write state to.</param>
        /// <param name="item">The element to persist its state.</param>
        protected sealed override void WriteItem(BinaryWriter writer, TData item)
        {
            // write type
            writer.Write(GetPersistenceType(item));

            // only write out element if we need to persist it (else skip)
            if (ShouldPersistItem(item))
            {
                // write out valid marker
                writer.Write(true);

                // we want to write a value (for the length of this element's content) first
                // that way at the time of load, one knows exactly how much
                // content there is to read from the reader

                // this allows us not to add a 'trailer' of magic bytes to
                // ensure we're properly reading out the data (data shifts)
                // as we don't have any indication of where data is stored

                // we're thus forced to do it this way (write the length first) as to validate
                // during load that the right amount of data was read (means right code was run
                // and the format hasn't changed in an unwanted way)

                // store position
                var posOfContentSize = writer.BaseStream.Position;

                // reserve value for content buffer size
                writer.Write((uint)0);

                // store position before writing element
                var posBeforeElement = writer.BaseStream.Position;

                // write element
                item.Persist(writer);

                // store position 
                var posAfterElement = writer.BaseStream.Position;

                // move back into position
                writer.BaseStream.Position = posOfContentSize;

                // write out length of persisted contents under this element
                writer.Write((int)(posAfterElement - posBeforeElement));

                // move back to position
                writer.BaseStream.Position = posAfterElement;
            }
            else
                writer.Write(false);
        }

        /// <summary>
        /// Gets data from the specified <see cref="SetupElement"/>.
        /// </summary>
        /// <param name="child">Child to get data from.</param>
        /// <returns>Data stored under the specified <paramref name="child"/>.</returns>
        protected sealed override TData GetDataFromSetupElement(SetupElement child)
        {
            // Children of another type give null instead of an exception.
            return child as TData;
        }
    }
}

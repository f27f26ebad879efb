namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using DordaVio.Toolset.Setups.Channels;

    /// <summary>
    /// Represents a collection of qualifiers that will trigger an alarm.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class AlarmQualifierCollection : SetupElementCollection<AlarmQualifier, Alarm>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmQualifierCollection" /> class.
        /// </summary>
        internal AlarmQualifierCollection()
            : base(false)
        {
        }

        /// <summary>
        /// Adds a new qualifier to the collection.
        /// </summary>
        public void Add()
        {
            // Qualifiers cannot be added while the collection is read-only; the check comes first
            // so nothing is appended before the exception.
            if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Every new qualifier is built the same way as one made by CreateItem, so added and
            // deserialized entries start alike.
            AddItem(new AlarmQualifier(false));
        }

        /// <summary>
        /// Gets the name of a child element.
        /// </summary>
        /// <param name="item">Child element whose name is requested.</param>
        /// <returns>The name of the child element.</returns>
        /// <exception cref="System.ArgumentNullException">The argument <paramref name="item" /> is null.</exception>
        protected override string GetChildName(AlarmQualifier item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // A qualifier whose source is not a ChannelKey, or has no source yet, gets an empty
            // name rather than null.
            string itemName = string.Empty;
            ChannelKey itemKey = item.Source as ChannelKey;
            if (itemKey != null)
            {
                itemName = itemKey.Name;
            }

            return itemName;
        }

        /// <summary>
        /// Creates and returns an entry for this collection.
        /// </summary>
        /// <returns>An AlarmQualifier.</returns>
        protected override AlarmQualifier CreateItem()
        {
            // Used by the base collection when it needs a fresh entry, for example while reading
            // items back.
            return new AlarmQualifier(false);
        }
    }
}

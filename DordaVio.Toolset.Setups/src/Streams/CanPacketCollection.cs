/*
 * Holds the CanPacket children of a CanStream, creating each new packet with the parent stream's
 * Direction. Adding by name is refused when the collection is read-only or the parent cannot be
 * edited, and each packet's Name serves as its child name.
 */
namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Collections.Specialized;

    /// <summary>
    /// Obsolete: Use CanPacketCollection from DordaVio.Toolset.Metadata.Core
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", error: false)]
    public sealed class CanPacketCollection : SetupElementCollection<CanPacket, CanStream>
    {
        internal CanPacketCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(true, onCollectionChanged)
        {
        }

        public CanPacket Add(string name)
        {
            // An empty name is rejected with ArgumentNullException too, not only null.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Checked before the packet is built, so a refused call creates nothing.
            if (this.IsReadOnly || !this.Parent.IsEditable)
            {
                throw new NotEditableException();
            }

            CanPacket item = new CanPacket(this.Parent.Direction)
            {
                Name = name
            };

            this.AddItem(item);

            return item;
        }

        protected override CanPacket CreateItem()
        {
            // Uses the parent's Direction so packets created by the base class match the stream,
            // as in Add.
            return new CanPacket(this.Parent.Direction);
        }

        protected override string GetChildName(CanPacket item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // The packet's Name is its child name; a null item throws ArgumentNullException.
            return item.Name;
        }
    }
}

using System;
using System.Globalization;
using System.Linq.Expressions;

using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Represents a collection of <see cref="SerialPacket"/> objects in a <see cref="SerialStream"/>
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class SerialPacketCollection : SetupElementCollection<SerialPacket, SerialStream>
    {
        internal SerialPacketCollection()
            : base(true)
        {
        }

        /// <summary>
        /// Creates and adds a new <see cref="SerialPacket"/> to the collection.
        /// </summary>
        /// <param name="name">The name of the packet to create.</param>
        /// <returns>The new <see cref="SerialPacket"/></returns>
        public SerialPacket Add(String name)
        {
            // An empty name is also rejected, but both cases raise ArgumentNullException.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Both the collection and its parent stream must be editable before anything is added.
            if (IsReadOnly || !Parent.IsEditable)
                throw new NotEditableException();

            SerialPacket result;

            // Creation and addition happen inside one undo token, so they are undone as a single
            // step named after the packet.
            using (UndoRedoToken token =
                GetUndoToken(String.Format(CultureInfo.InvariantCulture,
                StreamsResources.AddPacketUndoToken, name)))
            {
                // The packet takes its direction from the parent stream.
                result = new SerialPacket(Parent.Direction) { Name = name };
                AddItem(result);
            }

            return result;
        }

        /// <summary>
        /// Creates a new instance of <see cref="SerialPacket"/>
        /// </summary>
        protected override SerialPacket CreateItem()
        {
            // Unlike Add, this creates the packet without a name and without an undo token.
            return new SerialPacket(Parent.Direction);
        }
        /// <summary>
        /// Gets the name of a packet.
        /// </summary>
        /// <param name="item">The packet whose name is retrieved</param>
        /// <returns>The item's name.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
        protected override string GetChildName(SerialPacket item)
        {
            return item.Name;
        }
    }
}

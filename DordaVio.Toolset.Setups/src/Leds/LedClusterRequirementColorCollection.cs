using System;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Media;
using DordaVio.Toolset;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Collection of <see cref="Color"/> values
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class LedClusterRequirementColorCollection : SmartCollection<Color, LedClusterRequirement>
    {
        /// <summary>
        /// The callback is passed to the base, which calls it when the colours change.
        /// </summary>
        internal LedClusterRequirementColorCollection( Action<NotifyCollectionChangedEventArgs> onCollectionChanged )
            : base( false, onCollectionChanged )
        {
        }

        /// <summary>
        /// Adds a new color to the collection.
        /// </summary>
        /// <param name="color">Color</param>
        public void AddColor( Color color )
        {
            // Read-only collections reject edits before anything changes.
            if( IsReadOnly )
            {
                throw new NotEditableException();
            }

            AddItem( color );
        }

        /// <summary>
        /// Removes the specified color from the collection.
        /// </summary>
        /// <param name="color">Color to remove</param>
        public void RemoveColor( Color color )
        {
            if( IsReadOnly )
            {
                throw new NotEditableException();
            }

            RemoveItem( color );
        }

        /// <summary>
        /// Reads a <see cref="Color"/> value from a <see cref="BinaryReader"/>.
        /// </summary>
        /// <param name="reader">Reader from which to read the item</param>
        /// <returns>Item read from the reader</returns>
        protected override Color ReadItem( BinaryReader reader )
        {
            // Must read exactly what WriteItem writes, using the matching Color extensions.
            return reader.ReadColor();
        }

        /// <summary>
        /// Writes a <see cref="Color"/> value to a BinaryWriter
        /// </summary>
        /// <param name="writer">Writer to which to write the item</param>
        /// <param name="item">Item to write</param>
        protected override void WriteItem( BinaryWriter writer, Color item )
        {
            var requiredColor = item;
            // The format is set by the Write(Color) extension and must stay matched with ReadColor
            // in ReadItem.
            writer.Write( requiredColor );
        }
    }
}

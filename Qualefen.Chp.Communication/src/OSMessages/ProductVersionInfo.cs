using System;
using System.Linq;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// Holds product and firmware version information for a single software element.
    /// </summary>
    public class ProductVersionInfo
    {
        /// <summary>
        /// Gets/sets the product number of the element, which uniquely 
        /// identifies which component of the system this element refers to.
        /// </summary>
        public uint ProductNumber { get; set; }

        /// <summary>
        /// Gets/sets the version number of the element, the interpretation of
        /// which is dependent upon the version scheme used for that element.
        /// </summary>
        public uint VersionNumber { get; set; }

        /// <summary>
        /// Serializes the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        internal void Serialize(ByteStreamWriter writer)
        {
            // Both fields are written as 32-bit values, product first. The reading constructor
            // must keep the same order.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // 8 bytes in all: for example product 3 and version 7 give 4 bytes for each value.
            writer.Write(ProductNumber);
            writer.Write(VersionNumber);
        }

        /// <summary>
        /// Creates a new blank <see cref="ProductVersionInfo"/>
        /// </summary>
        public ProductVersionInfo()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="ProductVersionInfo"/> from an input stream.
        /// </summary>
        /// <param name="reader">The reader for obtaining encoded data from an underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public ProductVersionInfo(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // The read order mirrors Serialize. Swapping it would silently exchange product and
            // version.
            ProductNumber = reader.Read<uint>();
            VersionNumber = reader.Read<uint>();
        }
    }
}

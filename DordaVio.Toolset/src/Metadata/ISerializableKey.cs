using System.IO;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Encapsulates serializing a key to a binary stream.
    /// </summary>
    public interface ISerializableKey
    {
        /// <summary>
        /// Serializes the key to a binary stream.
        /// </summary>
        /// <param name="writer">A <see cref="BinaryWriter"/> to write the key to.</param>
        void Serialize(BinaryWriter writer);
    }
}

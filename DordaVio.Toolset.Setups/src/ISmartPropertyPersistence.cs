using System.IO;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Implementations of this interface can serialize and deserialize
    /// a SmartProperty in a custom manner.
    /// </summary>
    internal interface ISmartPropertyPersistence<TSetupElement, TData>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Reads a smart property instance from this stream.
        /// </summary>
        void Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, BinaryReader reader);

        /// <summary>
        /// Writes the specified value to this stream.
        /// </summary>
        void Write(BinaryWriter writer, TData data);
    }
}

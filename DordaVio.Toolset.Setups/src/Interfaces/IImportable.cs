using System.IO;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that provides an import operation.
    /// </summary>
    public interface IImportable
    {
        /// <summary>
        /// Import operation
        /// </summary>
        /// <param name="reader">Binary reader</param>
        void Import(BinaryReader reader);
    }
}

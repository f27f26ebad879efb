using System.IO;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that provides an export operation.
    /// </summary>
    public interface IExportable
    {
        /// <summary>
        /// Export operation
        /// </summary>
        /// <param name="writer">Binary writer</param>
        void Export(BinaryWriter writer);
    }
}

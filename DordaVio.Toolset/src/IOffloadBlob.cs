using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Allows custom data to be offloaded without the toolset directly interpreting the data.
    /// </summary>
    public interface IOffloadBlob : IMarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Get the name of the blob (displayed to users)
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Get the category of the blob (indicates how the contents should be treated)
        /// </summary>
        Guid Category { get; }

        /// <summary>
        /// Block and wait for the blob data (in <see cref="Category"/> format).
        /// </summary>
        /// <returns>Content of the blob</returns>
        byte[] WaitForData();
    }
}

using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that classes derived from <see cref="SetupNode"/> can use to copy contents of dynamic data sets to/from a file.
    /// </summary>
    public interface IBlobProvidingSetupNode
    {
        /// <summary>
        /// call this when time comes to save (on SaveItemsCore)
        /// </summary>
        /// <param name="store">the store on which to save blobs</param>
        bool SaveBlobs(IBlobStore store);

        /// <summary>
        /// call this when the time comes to load (on UpdateItemsCore)
        /// </summary>
        bool LoadBlobs(IBlobStore store);
    }
}

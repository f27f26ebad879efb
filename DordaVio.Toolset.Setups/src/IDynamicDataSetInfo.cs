using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface for objects that describe dynamic data sets
    /// </summary>
    public interface IDynamicDataSetInfo
    {
        /// <summary>
        /// Name of the data set
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Description of the data set 
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Checksum 
        /// </summary>
        uint Checksum { get; }

        /// <summary>
        /// On modification of checksum the down stream clients (PCs) shall 
        /// poll the unique data description and decide on updating the relevant GUIs 
        /// </summary>
        event EventHandler ChecksumChanged;
    }
}

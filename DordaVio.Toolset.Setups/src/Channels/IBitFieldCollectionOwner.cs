using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an object that owns a <see cref="BitFieldMathChannelEntry" /> collection.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IBitFieldCollectionOwner
    {
        /// <summary>
        /// Gets the data type of the owning object.
        /// </summary>
        DataType DataType { get; }
    }
}

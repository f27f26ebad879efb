using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an interface for an object that has a <see cref="DataType" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasDataType
    {
        /// <summary>
        /// Gets the <see cref="DataType" />.
        /// </summary>
        DataType DataType { get; }

        /// <summary>
        /// Occurs when <see cref="DataType" /> is changed.
        /// </summary>
        event EventHandler DataTypeChanged;
    }
}

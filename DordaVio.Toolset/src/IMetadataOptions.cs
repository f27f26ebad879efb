using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents settings related to how metadata is used.
    /// </summary>
    public interface IMetadataOptions
    {
        /// <summary>
        /// Indicates whether metadata should be updated automatically during send operations.
        /// </summary>
        bool AutomaticallyUpdateMetadata { get; }

        /// <summary>
        /// Raised when the automatic metadata update property changes.
        /// The boolean argument is the new value of the property.
        /// </summary>
        event EventHandler<bool> AutomaticallyUpdateMetadataChanged;
    }
}

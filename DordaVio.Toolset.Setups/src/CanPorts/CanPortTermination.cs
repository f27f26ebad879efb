using System;

namespace DordaVio.Toolset.Setups.CanPorts
{
    /// <summary>
    /// Represents the means of termination.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum CanPortTermination
    {
        /// <summary>
        /// Unterminated.
        /// </summary>
        Unterminated,

        /// <summary>
        /// Terminated.
        /// </summary>
        Terminated,

        /// <summary>
        /// Configurable.
        /// </summary>
        Configurable
    }
}

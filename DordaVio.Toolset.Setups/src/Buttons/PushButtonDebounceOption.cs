using System;

namespace DordaVio.Toolset.Setups.Buttons
{
    /// <summary>
    /// Represents debounce options for the <see cref="PushButton" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum PushButtonDebounceOption
    {
        /// <summary>
        /// The push button requires debouncing.
        /// </summary>
        NeedsDebouncing,

        /// <summary>
        /// The push button is already debounced.
        /// </summary>
        AlreadyDebounced
    }
}

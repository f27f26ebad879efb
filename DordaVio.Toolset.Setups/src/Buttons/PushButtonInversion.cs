using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Buttons
{
    /// <summary>
    /// Represents inversion support options for the <see cref="PushButton" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Inversion is both signular and plural.")]
    [Flags]
    public enum PushButtonInversion
    {
        /// <summary>
        /// No inversion available.
        /// </summary>
        None = 0x0,

        /// <summary>
        /// The push button behavior can be inverted.
        /// </summary>
        Allow = 0x1,

        /// <summary>
        /// The underlying channel supports physical inversion.
        /// </summary>
        ApplyToUnderlyingChannel = 0x2,

        /// <summary>
        /// The push button behavior can be inverted and the underlying channel supports physical inversion.
        /// </summary>
        Full = Allow | ApplyToUnderlyingChannel
    }
}

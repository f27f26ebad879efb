using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Value indicating how validate certain application keys in setups.
    /// </summary>
    [Flags]
    public enum KeyValidation
    {
        /// <summary>
        /// Setups are not validate for keys.
        /// </summary>
        None = 0,

        /// <summary>
        /// Setups are validated agaists missing keys wheer the key of that type is not essential
        /// </summary>
        ErrorWhenNoKey = 0x1,

        /// <summary>
        /// Setups are validated against missing keys where the key of that type is not essential.
        /// This generates a non-fatal warning only.
        /// </summary>
        WarnWhenMissingAndNotEssential = 0x2,

        /// <summary>
        /// This combines both negative and warning validation checks
        /// </summary>
        All = ErrorWhenNoKey | WarnWhenMissingAndNotEssential
    }
}

using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Type Lock enumeration
    /// </summary>
    public enum LockType
    {
        /// <summary>
        /// Variant lock
        /// </summary>
        Variant = 0,

        /// <summary>
        /// Setup lock
        /// </summary>
        Setup = 1
    }
}

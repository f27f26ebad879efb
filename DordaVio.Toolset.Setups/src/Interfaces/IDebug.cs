using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface to support debug features
    /// </summary>
    public interface IDebug
    {
        /// <summary>
        /// Returns whether debug features are enabled or not.
        /// </summary>
        bool IsDebugEnabled { get; }

        /// <summary>
        /// Occurs when the setup manufacturer sets this flag true to enable debugging.
        /// </summary>
        event EventHandler IsDebugEnabledChanged;

        /// <summary>
        /// Returns whether or not the debug property should exist.
        /// </summary>
        bool SupportsDebug { get; }
    }
}

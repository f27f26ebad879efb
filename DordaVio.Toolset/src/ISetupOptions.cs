using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents settings related to setup documents.
    /// </summary>
    public interface ISetupOptions
    {
        /// <summary>
        /// Indicates if the app should start with the same setups that were previously open.
        /// </summary>
        bool ReopenSetups { get; }

        /// <summary>
        /// Raised when the reopen setups setting changes
        /// </summary>
        event EventHandler<bool> ReopenSetupsChanged;

        /// <summary>
        /// Indicates that unmatched parameters sometimes allow a small subset of critical device parameters to be updated.
        /// </summary>
        bool CanUpdateParameters { get; }

        /// <summary>
        /// Raised when the should update unmatched parameters setting changes
        /// </summary>
        event EventHandler<bool> CanUpdateParametersChanged;

        /// <summary>
        /// Indicates that setups should be saved automatically at fixed intervals.
        /// </summary>
        bool AutoSaveAtFixedIntervals { get; }

        /// <summary>
        /// Raised when the auto-save at fixed intervals setting changes.
        /// </summary>
        event EventHandler AutoSaveAtFixedIntervalsChanged;

        /// <summary>
        /// The interval at which to auto-save setups.
        /// </summary>
        TimeSpan AutoSaveInterval { get; }

        /// <summary>
        /// Raised when the auto-save intervals change.
        /// </summary>
        event EventHandler AutoSaveIntervalChanged;
    }
}

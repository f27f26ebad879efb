namespace DordaVio.Toolset.Setups.Alarms
{
    using System;

    /// <summary>
    /// Represents the configuration for alarms support. The options can be set only when the app module is loaded, during initial startup.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class AlarmsConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmsConfiguration" /> class.
        /// </summary>
        protected AlarmsConfiguration()
        {
        }

        /// <summary>
        /// Registers the alarm configuration mode.
        /// </summary>
        /// <param name="isEvaluationRateConfigurable">True if evaluation rate can be configured, false otherwise.</param>
        /// <param name="isPersistTimeEnabled">True if persist time can be configured, false otherwise.</param>
        protected static void Register(bool isEvaluationRateConfigurable, bool isPersistTimeEnabled)
        {
            // Both flags are static, so a later call replaces the values for the whole process.
            IsEvaluationRateConfigurable = isEvaluationRateConfigurable;
            IsPersistTimeSupported = isPersistTimeEnabled;
        }

        /// <summary>
        /// Gets a value indicating whether the evaluation rate is configurable. Set only during startup.
        /// </summary>
        /// <value>True if evaluation rate can be configured, false otherwise.</value>
        internal static bool IsEvaluationRateConfigurable { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the persist time is supported. Set only during startup.
        /// </summary>
        /// <value>True if persist time can be configured, false otherwise.</value>
        internal static bool IsPersistTimeSupported { get; private set; }
    }
}

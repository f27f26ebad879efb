using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Defines an enumeration of telemetry service states.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Resources))]
    public enum TelemetryServiceStatus
    {
        /// <summary>
        /// Stopped is the first member, so it is the default value of an unassigned field.
        /// </summary>
        Stopped,
        Starting,
        Running,
        /// <summary>
        /// Partial running states, distinct from both Running and FailedToStart.
        /// </summary>
        RunningToolsetServerOnly,
        RunningDataAnalysisServerOnly,
        Stopping,
        FailedToStart
    }
}

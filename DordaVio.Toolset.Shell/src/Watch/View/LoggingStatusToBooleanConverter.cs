using DordaVio.Toolset.Converters;
using DordaVio.Toolset.Telemetry.Service;

namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Converts a <see cref="LoggingStatus"/> into a <see cref="bool"/>.
    /// </summary>
    public class LoggingStatusToBooleanConverter :
        ConditionalConverter<LoggingStatus, bool>
    {
    }
}

/*
 * Describes a telemetry channel by name, data type and interval, plus a data analysis id that can
 * be set.
 */
namespace DordaVio.Toolset.Telemetry.Service.Data
{
    internal interface ITelemetryChannel
    {
        long Interval { get; }
        ushort DataAnalysisId { get; set; }
        DataType DataType { get; }
        string Name { get; }
    }
}

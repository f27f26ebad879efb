/*
 * Shared telemetry view model contract: name, enabled switch, error flag and connection text, and
 * it is disposable.
 */
using System;

namespace DordaVio.Toolset.Shell.Watch.Interfaces
{
    public interface ITelemetryViewModel : IDisposable
    {
        string Name { get; }
        bool IsEnabled { get; set; }
        bool HasErrors { get; }
        string ConnectionInformation { get; }
    }
}

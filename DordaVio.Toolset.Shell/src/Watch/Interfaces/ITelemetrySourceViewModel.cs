/*
 * Contract for a telemetry source view model: adds its decode engine, an engine status and a
 * command to reconnect.
 */
using System;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.Interfaces
{
    public interface ITelemetrySourceViewModel : ITelemetryViewModel, IDisposable
    {
        DecodeEngineStatus State { get; }
        /// <summary>
        /// Raised when State changes, with no event data of its own.
        /// </summary>
        event EventHandler StateChanged;
        string ConnectionStatusMessage { get; }
        DecodeEngine DecodeEngine { get; }
        ParameterlessCommand ReconnectCommand { get; }
    }
}

using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Watch.Interfaces
{
    /// <summary>
    ///     RadioViewModel Interface
    /// </summary>
    public interface IRadioViewModel : ITelemetrySourceViewModel, ITelemetryViewModel, IDisposable
    {
        /// <summary>
        /// Telemetry coverage, shown by the view with a percent unit through CoverageName.
        /// </summary>
        double Coverage { get; }
        /// <summary>
        /// Count of telemetry packets received; the view shows it with units through
        /// NumberOfTelemetryPacketsName.
        /// </summary>
        long NumberOfTelemetryPackets { get; }
        /// <summary>
        /// Count of bad telemetry packets received; the view shows it with units through
        /// NumberOfBadTelemetryPacketsName.
        /// </summary>
        long NumberOfBadTelemetryPackets { get; }
        /// <summary>
        /// Reception throughput already formatted as text, in bits per second.
        /// </summary>
        string TelemetryReceptionThroughput { get; }
        string AmountOfBadDataReceived { get; }
        /// <summary>
        /// Numeric telemetry status; its bits are broken out in TelemetryStatusBitFields.
        /// </summary>
        double TelemetryStatus { get; }
        string DeviceName { get; }
        string SetupName { get; }
        string SetupTime { get; }
        string StatusDescription { get; }

        /// <summary>
        /// The name of the property that the View should bind to to show a string representation of the reception status.
        /// </summary>
        string ReceptionStatusName { get; }

        /// <summary>
        /// The name of the <see cref="Coverage"/> property that the View should bind to to show a string representation of the coverage
        ///   with an appropriate unit (%).
        /// </summary>
        string CoverageName { get; }

        /// <summary>
        /// The name of the <see cref="NumberOfTelemetryPackets"/> property that the View should bind to to show a string representation of
        ///   the value with an appropriate unit (packets and/or bytes).
        /// </summary>
        string NumberOfTelemetryPacketsName { get; }

        /// <summary>
        /// The name of the <see cref="TelemetryReceptionThroughput"/> property that the View should bind to to show a string representation of
        ///   the radio's bits per second with an appropriate unit (bps, kbps).
        /// </summary>
        string TelemetryReceptionThroughputName { get; }

        /// <summary>
        /// The name of the <see cref="NumberOfBadTelemetryPackets"/> property that the View should bind to to show a string representation of
        ///   the value with an appropriate unit (packets and/or bytes).
        /// </summary>
        string NumberOfBadTelemetryPacketsName { get; }

        /// <summary>
        /// The name of the <see cref="AmountOfBadDataReceived"/> property that the View should bind to to show a string representation of
        ///   the value with an appropriate unit (packets and/or bytes).
        /// </summary>
        string AmountOfBadDataReceivedName { get; }

        /// <summary>
        /// Logging state of the received telemetry and the file it is written to.
        /// </summary>
        LoggingStatus LoggingStatus { get; }
        string LoggingFileName { get; }
        /// <summary>
        /// The bits of TelemetryStatus split into named fields for display.
        /// </summary>
        IEnumerable<BitField> TelemetryStatusBitFields { get; }
        /// <summary>
        /// Copies LoggingFileName; UpdateNowCommand asks for the status to be refreshed now.
        /// </summary>
        ParameterlessCommand CopyFileNameCommand { get; }
        ParameterlessCommand UpdateNowCommand { get; }
    }
}

using System;
using System.Collections.Generic;

using Qualefen.Chp.Communication;
using Qualefen.Chp.CodePackage;

using DordaVio.Diagnostics;
using DordaVio.Sockets;


namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Represents an operation to update the CHP's firmware.
    /// </summary>
    public class UpdateEthernetFirmwareOperation : UpdateFirmwareOperation
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="UpdateEthernetFirmwareOperation"/> class.
        /// </summary>
        /// <param name="payloads">
        /// Payloads containing files to send to the CHP.
        /// </param>
        /// <param name="codePackage">
        /// The code package to apply.
        /// </param>
        public UpdateEthernetFirmwareOperation(IEnumerable<CodeLoadingPayload> payloads, ICodePackage codePackage, TimeSpan timeout)
            : base(codePackage, timeout)
        {
            // All payloads are queued during construction, before any is dequeued, which
            // EnqueueCodeFile requires.
            if (payloads == null)
            {
                throw new ArgumentNullException(nameof(payloads));
            }
            foreach (CodeLoadingPayload p in payloads)
            {
                EnqueueCodeFile(p);
            }
        }

        /// <summary>
        /// These internal setters let code in the same assembly drive the protected state and so
        /// raise its change events and log lines.
        /// </summary>
        internal void UpdateStep(UpdateFirmwareStep step)
        {
            Step = step;
        }

        internal void UpdateSummary(string summary)
        {
            Summary = summary;
        }

        /// <summary>
        /// The stage is set before the progress, and changing the stage also raises the progress
        /// event, so progress listeners may fire twice for one call.
        /// </summary>
        internal void UpdateDeviceReportedProgress(double progress, string stage, bool isProgrammingComplete)
        {
            DeviceReportedStage = stage;
            DeviceReportedProgress = progress;
            IsProgrammingComplete = isProgrammingComplete;
        }

        internal void UpdateStepProportion(double proportion)
        {
            StepProportion = proportion;
        }
        public bool RemoveAndReAddDevice { get; set; }
    }
}

/*
 * Presents the connected-PC telemetry decode engine as a radio in the watch view that cannot be
 * switched off, and whose status text is a single fixed resource string.
 */
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Infrastructure = Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal sealed class ConnectedPCRadioViewModel : RadioViewModel<ConnectedPCDecodeEngine>
    {
        internal ConnectedPCRadioViewModel(ConnectedPCDecodeEngine engine, DordaVio.Toolset.Ethernet.EthernetService ethernetService)
            : base(engine, ethernetService)
        {
            UpdateConnectionStatus();
        }

        /// <summary>
        /// The getter always returns true and the setter discards the value.
        /// </summary>
        [HideIsEnabledCheckBox]
        public override bool IsEnabled
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        public override string StatusDescription
        {
            get { return WatchResources.StatusConnectedPCTelemetry; }
        }
    }
}

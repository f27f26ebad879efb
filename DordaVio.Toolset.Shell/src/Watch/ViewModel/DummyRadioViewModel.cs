/*
 * Presents the dummy decode engine as a radio that is always enabled, with a status reading
 * connected or telemetry-only depending on Decoder.IsConnected; each connection status update
 * re-raises StatusDescription so bound text follows.
 */
using System.ComponentModel;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Infrastructure = Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal sealed class DummyRadioViewModel : RadioViewModel<DummyDecodeEngine>
    {
        internal DummyRadioViewModel(DummyDecodeEngine engine, DordaVio.Toolset.Ethernet.EthernetService ethernetService)
            : base(engine, ethernetService)
        {
            UpdateConnectionStatus();
        }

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
            get { return Decoder.IsConnected ? WatchResources.StatusConnected : WatchResources.StatusTelemetryOnly; }
        }

        /// <summary>
        /// Runs the base update first, then announces StatusDescription, which is recomputed from
        /// Decoder.IsConnected on each read.
        /// </summary>
        protected override void UpdateConnectionStatus()
        {
            base.UpdateConnectionStatus();
            this.OnPropertyChanged(new PropertyChangedEventArgs("StatusDescription"));
        }
    }
}

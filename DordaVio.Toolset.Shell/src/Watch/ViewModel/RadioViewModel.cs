/*
 * Radio view model bound to a RadioDecodeEngine and EthernetService, refreshing its connection
 * status once on creation.
 */
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal sealed class RadioViewModel : RadioViewModel<RadioDecodeEngine>
    {
        internal RadioViewModel(RadioDecodeEngine engine,
                                EthernetService ethernetService)
            : base(engine, ethernetService)
        {
            UpdateConnectionStatus();
        }
    }
}

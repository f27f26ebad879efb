using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Template Selector for the different types of Telemetry Sources
    /// </summary>
    public sealed class TelemetryTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// <see cref="DataTemplateSelector.SelectTemplate(object,System.Windows.DependencyObject)"/>
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // 'is' also matches derived types, so the first check that matches wins. Any view
            // model that derives from another listed type must stay above its base, for example
            // above RadioViewModel.
            if (item is RemoteRadioViewModel) return RemoteRadio;
            if (item is GsmRadioViewModel) return GsmRadio;
            if (item is ConnectedPCRadioViewModel) return ConnectedPCRadio;
            if (item is DummyRadioViewModel) return DummyRadio;
            if (item is RadioViewModel) return Radio;
            if (item is ToolsetServerViewModel) return ToolsetServer;
            if (item is ToolsetClientsViewModel) return ToolsetClients;

            // An unknown item gets an empty template, so nothing is drawn. Returning null would
            // let WPF fall back to its default display.
            return new DataTemplate();
        }

        /// <summary>
        /// Template for a Radio telemetry source
        /// </summary>
        public DataTemplate Radio { get; set; }

        /// <summary>
        /// Template for a Remote Radio telemetry source
        /// </summary>
        public DataTemplate RemoteRadio { get; set; }

        /// <summary>
        /// Template for a GSM telemetry source
        /// </summary>
        public DataTemplate GsmRadio { get; set; }

        /// <summary>
        /// Template for a radio connected to the PC
        /// </summary>
        public DataTemplate ConnectedPCRadio { get; set; }

        /// <summary>
        /// Template for the dummy radio telemetry source.
        /// </summary>
        public DataTemplate DummyRadio { get; set; }

        /// <summary>
        /// Template for the internal server class
        /// </summary>
        public DataTemplate ToolsetServer { get; set; }

        /// <summary>
        /// Template for the Toolset clients class
        /// </summary>
        public DataTemplate ToolsetClients { get; set; }
    }
}

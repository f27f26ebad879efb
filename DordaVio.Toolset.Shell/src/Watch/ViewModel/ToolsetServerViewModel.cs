using System;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// Viewmodel for the <see cref="ToolsetServerDecodeEngine"/> class.
    /// </summary>
    internal sealed class ToolsetServerViewModel : TelemetrySourceViewModel<ToolsetServerDecodeEngine>
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ToolsetServerViewModel"/> class.
        /// </summary>
        /// <param name="engine">The engine for the view-model to use.</param>
        internal ToolsetServerViewModel( ToolsetServerDecodeEngine engine )
            : base( engine )
        {
            // This engine-specific server name overrides the Name that the base constructor set
            // from the engine's general Name.
            this.Decoder.ServerNameChanged += this.Decoder_ServerNameChanged;
            this.Name = this.Decoder.ServerName;

            // The base constructor already called the virtual UpdateConnectionStatus before this
            // class's fields were set; this call repeats it once the subclass is fully built.
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TelemetrySourceViewModel{T}"/> or optionally
        /// releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose( Boolean disposing )
        {
            // Only the handler added by this class is removed here; the base class removes its own
            // handlers and the engine callback.
            if( disposing && this.Decoder != null )
                this.Decoder.ServerNameChanged -= this.Decoder_ServerNameChanged;

            base.Dispose( disposing );
        }

        /// <summary>
        /// Updates the <see cref="TelemetryViewModel.Name"/> property value when the decode engine's server-name
        /// changes.
        /// </summary>
        /// <param name="sender">The event sender. This argument is ignored.</param>
        /// <param name="e">The event arguments. This argument is ignored.</param>
        private void Decoder_ServerNameChanged( Object sender, EventArgs e )
        {
            // Both this handler and the base class's NameChanged handler write Name, so whichever
            // event fires last decides the shown name.
            this.Name = this.Decoder.ServerName;
        }
    }
}

/*
 * Presents the GSM serial radio decode engine and exposes its redial count, forwarding the
 * engine's RedialCountChanged event as a RedialCount property change so bindings refresh.
 */
using System;
using System.ComponentModel;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Infrastructure = Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    internal sealed class GsmRadioViewModel : RadioViewModel<GsmSerialRadioDecodeEngine>
    {
        #region _Ctors_

        internal GsmRadioViewModel(GsmSerialRadioDecodeEngine engine, DordaVio.Toolset.Ethernet.EthernetService ethernetService)
            : base(engine, ethernetService)
        {
            engine.RedialCountChanged += engine_RedialCountChanged;
            UpdateConnectionStatus();
        }

        #endregion Ctors

        #region _Event Handlers_

        private void engine_RedialCountChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs("RedialCount"));
        }

        #endregion

        #region _Properties_

        /// <summary>
        /// Read live from the decoder on every get; no copy is kept here, so the value is current
        /// whenever the change notification prompts a re-read.
        /// </summary>
        public int RedialCount
        {
            get { return Decoder.RedialCount; }
        }

        #endregion _Properties_
    }
}

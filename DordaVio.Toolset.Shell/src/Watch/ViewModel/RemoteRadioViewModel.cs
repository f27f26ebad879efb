/*
 * Exposes a remote radio decode engine's server name, radio name and remote property list for
 * binding. It also receives the engine's change callbacks through
 * IRemoteRadioDecodeEngineCallback. Each callback is posted asynchronously to the view model's
 * Dispatcher, where UpdateRemoteProperties raises a RemoteProperties change unless Dispose has run
 * in the meantime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using System.Windows.Threading;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	internal sealed class RemoteRadioViewModel : RadioViewModel<RemoteRadioDecodeEngine>, IRemoteRadioDecodeEngineCallback
	{
		#region Private data

		private Boolean m_isDisposed;

		#endregion

		#region Construction / destruction

		internal RemoteRadioViewModel( RemoteRadioDecodeEngine engine, EthernetService ethernetService )
			: base( engine, ethernetService )
		{
			UpdateConnectionStatus();
		}

		protected override void Dispose( Boolean disposing )
		{
			if ( disposing )
			{
				// A posted UpdateRemoteProperties can still run after disposal, and this flag
				// makes it raise nothing.
				m_isDisposed = true;
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Public properties

		public String ServerName
		{
			get { return Decoder.ServerName; }
		}

		public String RadioName
		{
			get { return Decoder.RadioName; }
		}

		public IEnumerable<KeyValuePair<String, String>> RemoteProperties
		{
			get { return Decoder.RemoteProperties; }
		}

		#endregion

		#region Private methods

		private void UpdateRemoteProperties()
		{
			if ( !m_isDisposed )
			{
				OnPropertyChanged( new PropertyChangedEventArgs( "RemoteProperties" ) );
			}
		}

		#endregion

		#region IRemoteRadioDecodeEngineCallback Members

		void IRemoteRadioDecodeEngineCallback.OnRemotePropertiesChanged( RemoteRadioDecodeEngine engine )
		{
			// BeginInvoke queues the work and returns at once, so each callback queues one
			// notification and several callbacks queue several.
			System.Windows.Threading.DispatcherExtensions.BeginInvoke( Dispatcher, new Action( UpdateRemoteProperties ) );
		}

		#endregion
	}
}

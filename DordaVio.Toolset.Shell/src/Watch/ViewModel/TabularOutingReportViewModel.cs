/*
 * Holds the ordered list of telltale names shown by the tabular outing report and one
 * TelltaleViewModel per name. It also holds a separate view model for the lap number telltale that
 * the telltale service names. Any change to the name list disposes and rebuilds all per-name view
 * models. Changes other than moves and resets also post one deferred HasTelltales notification and
 * TelltalesChanged event to the dispatcher, so a burst of edits is coalesced into a single
 * notification. The telltale service is followed across context swaps, being dropped on
 * TelltaleServiceChanging and picked up on TelltaleServiceChanged. The lap number view model is
 * created only while visible with a service present.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DordaVio.Toolset.Shell.Watch.Config;
using DordaVio.Toolset.Shell.Watch.Controls;
using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.View;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.ViewModels;
using System.Windows.Threading;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	/// <summary>
	/// View model for a group of tabular telltale view models.
	/// </summary>
	internal sealed class TabularOutingReportViewModel : WatchControlViewModel, ITelltaleServiceCallback
	{
		#region Public event handlers

		/// <summary>
		/// Raised on the dispatcher after a change other than a move or reset, at most once per
		/// queued batch.
		/// </summary>
		public event EventHandler TelltalesChanged;

		#endregion

		#region Private data

		private ITelltaleService m_telltaleService;
		private ObservableCollection<TelltaleViewModel> m_viewModels;
		private ObservableCollection<String> m_telltales;
		/// <summary>
		/// True while a deferred notification is queued. For example, adding three names in a row
		/// queues one HasTelltales change and one TelltalesChanged.
		/// </summary>
		private Boolean m_updatingTelltales;
		private TelltaleViewModel m_lapNumberViewModel;
		private Boolean m_isVisible;
		/// <summary>
		/// This is captured on the constructing thread, so all deferred work runs on that thread's
		/// dispatcher.
		/// </summary>
		private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
		private Boolean m_isDisposed;

		#endregion

		#region Construction / destruction

		public TabularOutingReportViewModel( WatchSectionContext context, IWatchPageViewModel watchPageViewModel )
			: base( context, watchPageViewModel )
		{
			m_telltales = new ObservableCollection<String>();
			Initialize();
		}

		public TabularOutingReportViewModel( WatchSectionContext context, IWatchPageViewModel watchPageViewModel, TabularOutingReportConfig config )
			: base( context, watchPageViewModel, config )
		{
			if ( config == null )
				throw new ArgumentNullException( "config" );

            // The collection is built as a copy of the config's names, so later edits do not
            // change config.Telltales.
            m_telltales = new ObservableCollection<String>( config.Telltales );
			Initialize();
		}

		private void Initialize()
		{
            // The view models are built before the handler is attached, so the initial names are
            // not processed twice.
            m_viewModels = new ObservableCollection<TelltaleViewModel>( m_telltales.Select( tt => new TelltaleViewModel( tt, Context ) ) );
			m_telltales.CollectionChanged += m_telltales_CollectionChanged;
			Context.TelltaleServiceChanging += Context_TelltaleServiceChanging;
			Context.TelltaleServiceChanged += Context_TelltaleServiceChanged;
			// Assigned last because the setter subscribes and calls UpdateLapNumberViewModel,
			// which does nothing here because IsVisible starts false.
			TelltaleService = Context.TelltaleService;
		}

		protected override void Dispose( Boolean disposing )
		{
			if ( disposing )
			{
				Context.TelltaleServiceChanging -= Context_TelltaleServiceChanging;
				Context.TelltaleServiceChanged -= Context_TelltaleServiceChanged;

				// Through the setter this unsubscribes from the service, which then stops calling
				// OnLapNumberTelltaleChanged.
				TelltaleService = null;

				// The setter disposes the current lap number view model.
				LapNumberViewModel = null;

				CleanUpViewModels();

				if ( m_telltales != null )
				{
					m_telltales.CollectionChanged -= m_telltales_CollectionChanged;
					m_telltales = null;
				}
				// Set last so dispatcher callbacks that are still queued find the object disposed
				// and do nothing.
				m_isDisposed = true;
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Public properties

		public ObservableCollection<String> Telltales
		{
			get
			{ return m_telltales; }
		}

		public Boolean HasTelltales
		{
            get { return Telltales.Any(); }
		}

		public ObservableCollection<TelltaleViewModel> ViewModels
		{
			get
			{ return m_viewModels; }
		}

		/// <summary>
		/// A view model for the lap number telltale
		/// </summary>
		public TelltaleViewModel LapNumberViewModel
		{
			get
			{ return m_lapNumberViewModel; }
			private set
			{
				// A reference comparison decides the change; the old instance is disposed before
				// it is replaced, and assigning null only disposes it.
				if ( value != m_lapNumberViewModel )
				{
					if ( m_lapNumberViewModel != null )
					{
						m_lapNumberViewModel.Dispose();
					}
					m_lapNumberViewModel = value;
					OnPropertyChanged( new PropertyChangedEventArgs("LapNumberViewModel") );
				}
			}
		}

		public override Boolean IsVisible
		{
			get
			{ return m_isVisible; }
			set
			{
				// Becoming hidden keeps any existing lap number view model; only becoming visible
				// can create one.
				if ( m_isVisible != value )
				{
					m_isVisible = value;
					UpdateLapNumberViewModel();
				}
			}
		}

		#endregion

		#region Private properties

		private ITelltaleService TelltaleService
		{
			get
			{ return m_telltaleService; }
			set
			{
				// The old service is unsubscribed before the new one is subscribed, so this is
				// never registered with both. Setting null leaves LapNumberViewModel in place,
				// because UpdateLapNumberViewModel needs a service.
				if ( value != m_telltaleService )
				{
					if ( m_telltaleService != null )
					{
						m_telltaleService.Unsubscribe( this );
					}

					m_telltaleService = value;

					if ( m_telltaleService != null )
					{
						m_telltaleService.Subscribe( this );
					}

					UpdateLapNumberViewModel();
				}
			}
		}

		#endregion

		#region Public methods

		public override System.Windows.Controls.Control CreateControl()
		{
			return new TabularOutingReportControl
			{
				DataContext = this,
				Width = Double.NaN,
				Height = Double.NaN,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
				VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
			};
		}

		public override Control CreateSettingsControl()
		{
			// Each call creates a new settings view model that edits this instance's Telltales
			// collection directly.
			return new TabularOutingReportSettingsView { DataContext = new TabularOutingReportSettingsViewModel( this ) };
		}

		public override WatchControlConfig CreateConfig()
		{
			return new TabularOutingReportConfig( this );
		}

		public override String ControlShortName { get { return WatchResources.TabularOutingReportControlShortName; } }

		#endregion

		#region Event handlers

		private void m_telltales_CollectionChanged( Object sender, NotifyCollectionChangedEventArgs e )
		{
			// The rebuild is full rather than incremental, even for moves. For example, adding C
			// to [A,B] disposes two view models and creates three.
			CleanUpViewModels();

			foreach ( String telltale in m_telltales )
			{
				m_viewModels.Add( new TelltaleViewModel( telltale, Context ) );
			}

			// Moves, such as those from the settings view's up and down commands, and resets raise
			// neither HasTelltales nor TelltalesChanged.
			if ( e.Action != NotifyCollectionChangedAction.Move && e.Action != NotifyCollectionChangedAction.Reset &&  
				!m_updatingTelltales )
			{
				m_updatingTelltales = true;
				m_dispatcher.BeginInvoke( () =>
				{
					if ( !m_isDisposed )
					{
						// The flag is cleared inside the callback, so the next change after it
						// runs queues a new notification.
						m_updatingTelltales = false;
						OnPropertyChanged( new PropertyChangedEventArgs("HasTelltales") );
						OnTelltalesChanged();
					}
				} );
			}
		}

		void Context_TelltaleServiceChanging( Object sender, EventArgs e )
		{
			// The service is dropped before the context swaps it, so this view model is no longer
			// subscribed to the outgoing service.
			TelltaleService = null;
		}

		void Context_TelltaleServiceChanged( Object sender, EventArgs e )
		{
			TelltaleService = Context.TelltaleService;
		}

		private void UpdateLapNumberViewModel()
		{
			if ( !m_isDisposed && IsVisible && m_telltaleService != null )
			{
				String lapNumberChannelName = m_telltaleService.LapNumberTelltale;
				// A null or empty name leaves any existing lap number view model unchanged.
				if ( !String.IsNullOrEmpty( lapNumberChannelName ) )
				{
					// The existing view model is reused while the channel name is unchanged, so it
					// is only disposed and replaced when the name differs.
					if( m_lapNumberViewModel == null || m_lapNumberViewModel.ChannelName != lapNumberChannelName )
					{
						LapNumberViewModel = new TelltaleViewModel( lapNumberChannelName, Context );
					}
				}
			}
		}
		
		private void CleanUpViewModels()
		{
			foreach ( TelltaleViewModel telltaleViewModel in m_viewModels )
			{
				telltaleViewModel.Dispose();
			}
			// Clear runs after disposal, so the collection never holds a disposed view model once
			// this returns.
			m_viewModels.Clear();
		}

		private void OnTelltalesChanged()
		{
			EventHandler handler = TelltalesChanged;
			handler?.Invoke( this, EventArgs.Empty);
		}

		#endregion

		#region ITelltaleServiceCallback Members

		public void OnLapNumberTelltaleChanged()
		{
			// The service callback is moved onto the dispatcher thread, and
			// UpdateLapNumberViewModel checks m_isDisposed again there.
			m_dispatcher.BeginInvoke( UpdateLapNumberViewModel );
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Shell.Watch.Service;

namespace DordaVio.Toolset.Shell.Watch
{
	/// <summary>
	/// Represents the list of channels that can be used within the <see cref="WatchSection"/>.
	/// </summary>
	/// <remarks>
	/// This object makes no guarantees about what thread it can be used on. Best practice would be to used
	/// this object on the main thread.
	/// </remarks>
	public class AvailableWatchChannels : INotifyPropertyChanged, IDisposable
	{
		private WatchSectionContext m_context;

		/// <summary>
		/// This stores the list of channels that are available for use within the <see cref="WatchSection"/>.
		/// </summary>
		private ChannelDatabase m_channelDatabase;

		/// <summary>
		/// The additional filter that is applied to test whether the names in <see cref="m_namesView"/> should be shown.
		/// </summary>
		private readonly Func<string, bool> m_additionalFilter;

		/// <summary>
		/// Whether to show diagnostic channels.
		/// </summary>
		private bool m_showDiagnosticChannels;

		/// <summary>
		/// Information about whether the names cache is out of date.
		/// </summary>
		private bool m_namesDirty;

		/// <summary>
		/// Information about whether the name view has a pending refresh.
		/// </summary>
		private bool m_refreshPending;

		/// <summary>
		/// The view of names that are exposed by this object.
		/// </summary>
		private readonly ICollectionView m_namesView;

		/// <summary>
		/// The list of names currently exposed. If this object is working properly this will be the same list of
		/// strings as determined by <see cref="m_namesView"/>.
		/// </summary>
		private readonly SortedDictionary<string, bool> m_namesToIsDiagnostic = new SortedDictionary<string, bool>(NaturalStringComparer.CaseSensitiveInstance);

		private readonly Dictionary<string, bool> m_namesToIsHidden = new Dictionary<string, bool>(); 

		/// <summary>
		/// Whether only channels from the active device should be shown.
		/// </summary>
		/// <remarks>
		/// This defaults to "true" because it potentially prevents a massive import of channel names when they
		/// are not relevant. We do not expect a user to use channels from multiple watch projects at one time.
		/// </remarks>
		private bool m_onlyShowChannelsFromActiveDevice = true;

		/// <summary>
		/// The dispatcher that this object will raise events on.
		/// </summary>
		/// <remarks>
		/// We use this object to allow update this object on the main thread when we sense it may be
		/// dirty. This prevents several updated occurring simultaneously and only updates this object when
		/// it will be viewed.
		/// </remarks>
		private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

		private DordaVio.NameFilter m_filter = new DordaVio.NameFilter();

		/// <summary>
		/// Read once per process; a change in domain needs a restart to take effect.
		/// </summary>
		private static readonly bool s_allowHiddenChannels = QualefenDomain.IsOnQualefenDomain;
		private static readonly PropertyChangedEventArgs s_namesChangedArgs = new PropertyChangedEventArgs("Names");
		private static readonly PropertyChangedEventArgs s_showAllPropertyChangedArgs = new PropertyChangedEventArgs("OnlyShowChannelsFromActiveDevice");
		private static readonly PropertyChangedEventArgs s_showDiagnosticChannelsChangedEventArgs = new PropertyChangedEventArgs("ShowDiagnosticChannels");
		private bool m_isDisposed;

		internal AvailableWatchChannels( Func<string, bool> additionalFilter, WatchSectionContext context )
		{
			// Only context is checked here; a null additionalFilter fails later, when names are
			// filtered.
			if( context == null )
			{
				throw new ArgumentNullException( "context" );
			}

			m_context = context;
			m_context.AvailableChannelsChanged += m_context_AvailableChannelsChanged;

			m_additionalFilter = additionalFilter;
			m_channelDatabase = context.ChannelDatabase;
			m_channelDatabase.Keys.CollectionChanged += m_channelDatabase_Keys_CollectionChanged;
			m_showDiagnosticChannels = context.DiagnosticOptions.ShowDiagnosticResources;

			// Names is read here while both flags are still false and m_namesView is null, so this
			// only wraps the dictionary's live key collection. The flags must be set after this
			// line, or Names would call Refresh on a null view.
			m_namesView = CollectionViewSource.GetDefaultView( Names );
			m_namesView.Filter = DoesNamePassFilter;

			m_namesDirty = true; // We need to do at least 1 refresh in order to get some of the data to be up to date the first time.
			// While this is true RefreshNamesView raises nothing, so the first read of Names both
			// builds the cache and refreshes the view.
			m_refreshPending = true;

			m_filter.FilterChanged += m_filter_FilterChanged;
		}

		public void Dispose()
		{
			Dispose( true );

			GC.SuppressFinalize( this ); // We are disposed. No need to finalise.
		}

		private void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Set before the references are cleared, so the filter and Names stop touching the
				// context and database.
				m_isDisposed = true;

				if( m_channelDatabase != null )
				{
					m_channelDatabase.Keys.CollectionChanged -= m_channelDatabase_Keys_CollectionChanged;
					m_channelDatabase = null;
				}

				if( m_context != null )
				{
					m_context.AvailableChannelsChanged -= m_context_AvailableChannelsChanged;
					m_context = null;
				}

				if( m_filter != null )
				{
					m_filter.FilterChanged -= m_filter_FilterChanged;
					m_filter = null;
				}
			}
		}

		private void m_channelDatabase_Keys_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
		{
			MarkNamesDirty();
		}

		private void m_context_AvailableChannelsChanged( object sender, EventArgs e )
		{
			MarkNamesDirty();
		}

		private void m_filter_FilterChanged( object sender, EventArgs e )
		{
			RefreshNamesView();
		}

		private void MarkNamesDirty()
		{
			// To show the data on the correct thread we need to defer this action until the object is visible. In
			// any given "block" of code this flag is likely to be raised multiple times. Resetting this until the
			// data is acquired means it will update exactly once for each usage but potentially defer the data
			// acquiring action until it is required.
			if( !m_namesDirty )
			{
				m_namesDirty = true;

				// Queued on the dispatcher of the constructing thread, so the change is raised
				// there even if the database reports from another thread.
				m_dispatcher.BeginInvoke( new Action( RefreshNamesView ) );
			}
		}

		public void RefreshNamesView()
		{
			// Requests are merged: only one Names change is raised until a read of Names clears
			// the pending flag and does the refresh.
			if( !m_isDisposed && !m_refreshPending )
			{
				m_refreshPending = true;
				OnPropertyChanged( s_namesChangedArgs );
			}
		}

		private bool DoesNamePassFilter( object item )
		{
			bool accepted = false;

			// Dont let anything be used if we are disposed!
			if( ! m_isDisposed )
			{
				var channelName = (string)item;

				// m_additionalFilter is called for every candidate name, so it must be non-null.
				if( !string.IsNullOrEmpty( channelName ) && m_additionalFilter( channelName ) && Filter.IsMatch( channelName ) )
				{
					// When only the active device is shown and there is no active watch service,
					// no name passes.
					if( !OnlyShowChannelsFromActiveDevice || ( m_context.HasActiveWatchService && m_context.AvailableChannels.ContainsKey( channelName ) ) )
					{
						// With diagnostics shown, only the hidden flag is checked; with them off,
						// both the diagnostic and hidden flags are.
						if( ShowDiagnosticChannels )
						{
							// Hidden channels are only shown where hidden channel support is allowed.
							accepted = s_allowHiddenChannels || !IsChannelHidden(channelName);
						}
						else
						{
							accepted = !IsChannelDiagnostic(channelName) && ( s_allowHiddenChannels || !IsChannelHidden(channelName) );
						}
					}
				}
			}

			return accepted;
		}

		private bool IsChannelDiagnostic( string channel )
		{
			// Default result for 'unknown' names is to return false. We present fewer options until the user is
			// aware of diagnostic channels.
			m_namesToIsDiagnostic.TryGetValue( channel, out bool isDiagnostic );
			return isDiagnostic;
		}

		private bool IsChannelHidden( string channel )
		{
			// Default result is to not filter any channels.
			m_namesToIsHidden.TryGetValue( channel, out bool isHidden );
			return isHidden;
		}

		/// <summary>
		/// Gets the filter to use to filter the name view.
		/// </summary>
		public NameFilter Filter
		{
			get { return m_filter; }
		}

		public IEnumerable<string> Names
		{
			get
			{
				if( !m_isDisposed )
				{
					if( m_namesDirty )
					{
						// Both caches are refilled in place, so the view keeps the same key
						// collection it was created over.
						m_namesToIsDiagnostic.Clear();
						m_namesToIsHidden.Clear();

						var availableChannelsHasValues = m_context.HasActiveWatchService;
						var channelNamesAcquired = new List<string>();
						foreach( var key in m_channelDatabase.Keys )
						{
							// We may be storing multiple channel names with different device IDs.
							if( !m_namesToIsDiagnostic.ContainsKey( key.Name ) )
							{
								var channelInformation = m_channelDatabase.GetInformation( key );
								m_namesToIsDiagnostic[key.Name] = channelInformation.IsDiagnostic;
								m_namesToIsHidden[key.Name] = channelInformation.IsHidden;
							}
							else if( availableChannelsHasValues && !channelNamesAcquired.Contains(key.Name ) )
							{
								if( m_context.AvailableChannels.TryGetValue( key.Name, out var derived ) )
								{
									m_namesToIsDiagnostic[key.Name] = derived.IsDiagnostic;
									m_namesToIsHidden[key.Name] = derived.IsHidden;
								}

								channelNamesAcquired.Add( key.Name );
							}
						}

						// Until this is cleared, MarkNamesDirty queues nothing further.
						m_namesDirty = false;
					}

					if (m_refreshPending)
					{
						m_refreshPending = false;
						m_namesView.Refresh();
					}
				}

				// The keys come back in case-sensitive natural order from the SortedDictionary
				// comparer.
				return m_namesToIsDiagnostic.Keys;
			}
		}

		/// <summary>
		/// Gets or sets whether this object should only expose channels from the active device.
		/// </summary>
		public bool OnlyShowChannelsFromActiveDevice
		{
			get { return m_onlyShowChannelsFromActiveDevice; }
			set
			{
				if( m_onlyShowChannelsFromActiveDevice != value )
				{
					m_onlyShowChannelsFromActiveDevice = value;
					OnPropertyChanged( s_showAllPropertyChangedArgs );
					// Raised after the flag change, so the refresh sees the new value.
					RefreshNamesView();
				}
			}
		}

		public bool ShowDiagnosticChannels
        {
            get { return m_showDiagnosticChannels; }
            set
            {
                if (m_showDiagnosticChannels != value)
                {
                    m_showDiagnosticChannels = value;

                    // Notify that the low level data has changed.
                    OnPropertyChanged(s_showDiagnosticChannelsChangedEventArgs);
                    RefreshNamesView();
                }
            }
        }

		// --------------------------------------------------------------------
		// Notification
		// --------------------------------------------------------------------
		#region Notification data

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged( PropertyChangedEventArgs args )
		{
			if( PropertyChanged != null )
			{
				PropertyChanged( this, args );
			}
		}

		#endregion
	}
}

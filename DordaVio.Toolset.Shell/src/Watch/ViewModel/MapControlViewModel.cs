/*
 * Keeps a map control's lap distance and track map data in step with their live sources. Init
 * takes the current TrackMapDataFactory instance and listens for it being replaced. It also
 * listens for the context's available-channels change, so the lap distance channel is looked up
 * again each time the channels change. HookupLapDistanceChannel first unhooks any previous
 * channel, then finds the channel, subscribes to its value changes, adds it to a
 * WatchChannelCollection that carries IsVisible, and seeds LapDistance. CreateControl binds the
 * map control's LapDistance dependency property to this view model, and Dispose detaches from the
 * static factory event, the context and the channel before disposing the collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DordaVio.Toolset.Shell.Watch.Config;
using DordaVio.Toolset.Shell.Watch.Controls;
using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.View;
using DordaVio.Toolset.DataSets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	internal sealed class MapControlViewModel : WatchControlViewModel
	{
		#region Private constants

		/// <summary>
		/// Shared by all instances and reused on every LapDistance set, so no new event args are
		/// allocated per value change.
		/// </summary>
		private static PropertyChangedEventArgs s_lapDistanceChanged = new PropertyChangedEventArgs( "LapDistance" );

		#endregion

		#region Private data

		private WatchSectionContext m_context;
		private TrackMapData m_trackMapData;
		private WatchChannel m_lapDistanceChannel;
		private double m_lapDistance;
		/// <summary>
		/// Holds at most the lap distance channel; IsVisible is read from and written to this
		/// collection, so visibility follows it rather than a field here.
		/// </summary>
		private WatchChannelCollection m_channels;

		#endregion

		public MapControlViewModel( WatchSectionContext context, IWatchPageViewModel page )
			: base( context, page )
		{
			// The base constructor has already received context by this point; without the check,
			// Init would fail on the event subscription with a NullReferenceException instead of
			// an ArgumentNullException.
			if ( context == null )
				throw new ArgumentNullException( "context" );

			Init( context );
		}

		internal MapControlViewModel( WatchSectionContext context, IWatchPageViewModel page, MapControlConfig config )
			: base( context, page, config )
		{
			if ( context == null )
				throw new ArgumentNullException( "context" );

			Init( context );
		}

		private void Init( WatchSectionContext context )
		{
			this.TrackMapData = TrackMapDataFactory.Instance;
			// A static event keeps a reference to this instance until Dispose removes the handler.
			TrackMapDataFactory.InstanceChanged += TrackMapDataFactory_InstanceChanged;

			// Must exist before HookupLapDistanceChannel runs, because the hookup adds the channel
			// to it.
			m_channels = new WatchChannelCollection( context );

			m_context = context;
			m_context.AvailableChannelsChanged += m_context_AvailableChannelsChanged;
			// If the context has no lap distance channel yet, LapDistance stays at 0 until
			// AvailableChannelsChanged triggers another lookup.
			HookupLapDistanceChannel();
		}

		protected override void Dispose( Boolean disposing )
		{
			if ( disposing )
			{
				// Without this removal the static factory would keep this disposed view model
				// alive and keep assigning TrackMapData to it.
				TrackMapDataFactory.InstanceChanged -= TrackMapDataFactory_InstanceChanged;

				if ( m_context != null )
				{
					m_context.AvailableChannelsChanged -= m_context_AvailableChannelsChanged;
					m_context = null;
				}

				// This must run before m_channels is disposed and nulled, because unhooking calls
				// m_channels.Remove.
				UnhookLapDistanceChannel();

				if ( m_channels != null )
				{
					m_channels.Dispose();
					m_channels = null;
				}
			}
			base.Dispose( disposing );
		}

		#region Public methods

		/// <summary>
		/// Only forwarded to the channel collection; no property change is raised here.
		/// </summary>
		public override bool IsVisible
		{
			get
			{ return m_channels.IsVisible; }
			set
			{ m_channels.IsVisible = value; }
		}

		public override System.Windows.Controls.Control CreateControl()
		{
			// NaN width and height let WPF size the control automatically, and Stretch makes it
			// fill its container.
			MapControl retControl = new MapControl
			{
				DataContext = this,
				Width = Double.NaN,
				Height = Double.NaN,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
				VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
			};

			// The control's LapDistanceProperty is updated each time this view model raises
			// PropertyChanged for LapDistance.
			Binding binding = new Binding
			{
				Path = new PropertyPath( "LapDistance" ),
				Source = this,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
			};
			BindingOperations.SetBinding( retControl, MapControl.LapDistanceProperty, binding );

			return retControl;
		}

		public override System.Windows.Controls.Control CreateSettingsControl()
		{
			return new WatchSettingsView();
		}

		public override WatchControlConfig CreateConfig()
		{
			return new MapControlConfig( this );
		}

		public override String ControlShortName
		{
			get { return WatchResources.MapControlShortName; }
		}

		#endregion

		#region Public properties

		public TrackMapData TrackMapData
		{
			get { return m_trackMapData; }
			set { Set( new PropertyChangedEventArgs( "TrackMapData" ), ref m_trackMapData, value ); }
		}

		/// <summary>
		/// Gets or sets the current lap distance
		/// </summary>
		public double LapDistance
		{
			get { return m_lapDistance; }
			set { Set( s_lapDistanceChanged, ref m_lapDistance, value ); }
		}

		#endregion

		#region Event handlers

		void TrackMapDataFactory_InstanceChanged( Object sender, EventArgs e )
		{
			// Reads the factory's current instance rather than using sender.
			this.TrackMapData = TrackMapDataFactory.Instance;
		}

		void m_context_AvailableChannelsChanged( Object sender, EventArgs e )
		{
			// The channel set may have changed, so the lookup is repeated; the previous channel is
			// released inside the hookup.
			HookupLapDistanceChannel();
		}

		#endregion

		#region Private methods

		private void UnhookLapDistanceChannel()
		{
			// Removing the channel from the collection and detaching the handler stops the old
			// channel from driving LapDistance or visibility.
			if ( m_lapDistanceChannel != null )
			{
				m_channels.Remove( m_lapDistanceChannel );
				m_lapDistanceChannel.ChannelValueChanged -= m_lapDistanceChannel_ChannelValueChanged;
				m_lapDistanceChannel = null;
			}
		}

		private void HookupLapDistanceChannel()
		{
			// Unhooking first ensures repeated calls never leave two handlers or duplicate
			// collection entries.
			UnhookLapDistanceChannel();

			if ( m_context != null )
			{
				// GetWatchChannel can return null here; in that case no channel is tracked and
				// LapDistance keeps its last value.
				m_lapDistanceChannel = m_context.GetWatchChannel( CommonChannel.LapDistance );
				if ( m_lapDistanceChannel != null )
				{
					m_lapDistanceChannel.ChannelValueChanged += m_lapDistanceChannel_ChannelValueChanged;
					m_channels.Add( m_lapDistanceChannel );
					// Seeds the value straight away, so the control does not wait for the
					// channel's next change.
					LapDistance = m_lapDistanceChannel.ChannelValue;
				}
			}
		}

		void m_lapDistanceChannel_ChannelValueChanged( Object sender, EventArgs e )
		{
			// Reads from the tracked field rather than sender; the handler is detached in
			// UnhookLapDistanceChannel before that field is cleared.
			LapDistance = m_lapDistanceChannel.ChannelValue;
		}

		#endregion
	}
}

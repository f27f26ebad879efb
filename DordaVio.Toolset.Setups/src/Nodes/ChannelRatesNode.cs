using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System;

using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.RateTables;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Treenode containing rate tables that can be used for rate reduction
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class ChannelRatesNode : SetupNode
	{
		#region Fields

		private static readonly Guid s_nodeType = new Guid( "{B4F3073B-7FFD-439d-9E29-8C9122B9FC06}" );
		private static readonly PropertyChangedEventArgs s_rateTablesChangedPropertyEventArgs = new PropertyChangedEventArgs( "RateTables" );

		#endregion

		#region Constructor

		/// <summary>
		/// Only instantiate module from this assembly
		/// </summary>
		internal ChannelRatesNode( bool isFavorite )
		{
			Visibility = SetupNodeVisibility.Editable;
			IsFavorite = isFavorite;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Get the rate tables available
		/// </summary>
		public IEnumerable<RateTable> RateTables
		{
			get
			{
				// Rate tables are not stored on this node; they are read live from the setup's
				// resources on each enumeration, so the sequence reflects the current setup every
				// time it is walked.
				foreach ( RateTableKey key in Setup.GetResourceKeys<RateTableKey>() )
				{
				    foreach ( RateTable rateTable in Setup.GetAllResourcesMatchingKey( key ) )
				    {
				        yield return rateTable;
				    }
				}
			}
		}

		#endregion
		#region Public Events
		/// <summary>
		/// Rate tables have been added or removed
		/// </summary>
		public event EventHandler RateTablesChanged;
		#endregion

		#region Protected Methods

		private void OnRateTablesChanged( EventArgs e )
		{
			// Subscribers to the event are told first, then property-change listeners through one
			// shared cached args object for "RateTables".
			if ( RateTablesChanged != null )
			{
				RateTablesChanged( this, e );
			}
			OnPropertyChanged( s_rateTablesChangedPropertyEventArgs );
		}

		/// <summary>
		/// Get the localized node name
		/// </summary>
		/// <returns></returns>
		protected override string GetLocalizedName()
		{
			return NodeResources.ChannelRatesNodeName;
		}

		/// <summary>
		/// Unique identifier for this node
		/// </summary>
		protected override Guid NodeType
		{
			get
			{
				return s_nodeType;
			}
		}

		/// <summary>
		/// Handle changes to node usage
		/// </summary>
		/// <param name="e"></param>
		protected override void OnUsageChanged( EventArgs e )
		{
			// The node listens to the setup only while it is in use, so a node that is not in use
			// holds no subscription on the setup. The handler is removed when use ends.
			if ( InUse )
			{
				Setup.ResourcesChanged += Setup_ResourcesChanged;
			}
			else
			{
				Setup.ResourcesChanged -= Setup_ResourcesChanged;
			}

			base.OnUsageChanged( e );
		}

		private void Setup_ResourcesChanged( object sender, ResourcesChangedEventArgs e )
		{
			// Only resource changes of the rate table key type raise the change; other resource
			// kinds are ignored.
			if ( e.ResourceType == typeof( RateTableKey ) )
			{
				OnRateTablesChanged( EventArgs.Empty );
			}
		}

		/// <summary>
		/// Create the renderer for this node
		/// </summary>
		/// <returns></returns>
		protected override Renderer GenerateRenderer()
		{
			return new ChannelRatesNodeRenderer( this, GenerateReportHash() );
		}

		/// <summary>
		/// Generates the report hash.
		/// </summary>
		/// <returns></returns>
		[SuppressMessage( "Microsoft.Usage", "CA2202:Do not dispose objects multiple times" )]
		protected override string GenerateReportHash()
		{
			string hash;
			using ( Stream stream = new MemoryStream() )
			using ( BinaryWriter writer = new BinaryWriter( stream ) )
			{
				// The hash covers every rate table in enumeration order, so a change to any table,
				// or to their order, gives a different hash. With no tables the hash is taken over
				// an empty stream.
				foreach ( RateTable table in RateTables )
				{
					table.Persist( writer );
				}
				// The hash is taken while the writer is still open, so what the tables wrote is
				// included.
				hash = StreamExtensions.GetHashCode( stream );
			}
			return hash;
		}

		#endregion
	}
}

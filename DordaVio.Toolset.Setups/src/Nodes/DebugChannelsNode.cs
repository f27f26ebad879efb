using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Node for adding debug channels to the setup
	/// </summary>
	[SuppressMessage( "Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable" )]
	[System.Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class DebugChannelsNode : PersistableSetupNode
	{
		#region Fields
		static readonly SmartProperty<DebugChannelCollection, DebugChannelsNode> s_channels = CreateProperty<DebugChannelCollection, DebugChannelsNode>( node => node.Channels, new PersistedCollectionData<DebugChannelsNode, DebugChannelCollection, DebugChannel>() );
		/// <summary>
		/// Version written first on save; files with a higher version are refused on load.
		/// </summary>
		const int s_currentVersion = 1;
		DiagnosticsOptionsProxy m_diagnosticOptionsProxy;
		static readonly Guid s_nodeType = new Guid( "{FFD86027-3E1B-41e4-B516-B51F78E343FD}" );
		#endregion

		#region Construction
		internal DebugChannelsNode( bool isFavorite )
		{
			// Visibility is set here and again after initialization, when the setup can be
			// checked, and whenever the diagnostic options change.
			UpdateVisibility();
			IsFavorite = isFavorite;
			s_channels.SetValue( this, new DebugChannelCollection() );
		}
		#endregion

		#region Private Methods
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Deserialize( BinaryReader reader )
		{
			// The version is read before anything else, matching the order Serialize writes it:
			// version, base data, then the channels.
			int version = reader.ReadInt32();
			if ( version > s_currentVersion )
			{
				throw new IOException( PersistenceVersionTooNew );
			}
		 
			base.Deserialize( reader );
			// Channels are read after the base data; swapping this order would break reading
			// existing files.
			s_channels.Read( this, reader );
		}

		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Serialize( BinaryWriter writer )
		{
			writer.Write( s_currentVersion );
		 
			base.Serialize( writer );
			s_channels.Write( this, writer );
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The debug channels currently in the setup
		/// </summary>
		public DebugChannelCollection Channels
		{
			get
			{
				return s_channels.GetValue( this );
			}
		}

		#endregion

		/// <summary>
		/// Get the localized node name
		/// </summary>
		/// <returns></returns>
		protected override string GetLocalizedName()
		{
			return NodeResources.DebugChannelsNodeName;
		}

		internal static Guid GetNodeType()
		{
			return s_nodeType;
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

		private void UpdateVisibility()
		{
			// make sure the node is hidden if we show in the contents tree but don't want to show debug channels
			if ( HasBeenInitialized && !Setup.IsLocked )
			{
				Visibility = MetadataContext.Current.DiagnosticOptions.ShowDebugChannels ? SetupNodeVisibility.Editable : SetupNodeVisibility.Hidden;
			}
		}

		/// <summary>
		/// Handle changes to whether or not this node is being used
		/// </summary>
		/// <param name="e"></param>
		protected override void OnUsageChanged( System.EventArgs e )
		{
			// Base handling runs first, so the node's usage state is settled before the options
			// proxy is created or disposed.
			base.OnUsageChanged( e );

			if ( InUse )
			{
				// Only one proxy is created per period of use, and it is disposed when use ends,
				// so option changes stop updating a node that is no longer in use.
				if ( m_diagnosticOptionsProxy == null )
				{
					m_diagnosticOptionsProxy = new DiagnosticsOptionsProxy( MetadataContext.Current.DiagnosticOptions, null, UpdateVisibility );
					UpdateVisibility();
				}
			}
			else if ( m_diagnosticOptionsProxy != null )
			{
				m_diagnosticOptionsProxy.Dispose();
				m_diagnosticOptionsProxy = null;
			}
		}

		/// <summary>
		/// Is called after the node is initialized
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			UpdateVisibility();
		}

		/// <summary>
		/// Generate a new renderer for this node
		/// </summary>
		/// <returns></returns>
		protected override Comparison.Renderer GenerateRenderer()
		{
			Comparison.Renderer renderer = null;
			// A hidden node gets no renderer, so null is returned; callers must allow for that.
			if ( Visibility != SetupNodeVisibility.Hidden )
			{
				renderer = new Comparison.DebugChannelsNodeRenderer( this, GenerateReportHash() );
			}
			return renderer;
		}
	}
}

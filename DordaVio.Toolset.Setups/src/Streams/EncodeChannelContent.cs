using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
namespace DordaVio.Toolset.Setups.Streams {
	/// <summary>
	/// Represents a specification for a stream to encode a channel
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class EncodeChannelContent: ChannelContent {
		
		// Implementation
		private const int s_currentVersion = 1;
		
		/// <summary>
		/// Raised after the channel changes and the requirement key has been refreshed.
		/// </summary>
		public event EventHandler ChannelChanged;
		
		#region Smart Properties
		
		#region Static
		
		/// <summary>
		/// Stores the channel smart property
		/// </summary>
		private static readonly SmartProperty<ChannelKey,EncodeChannelContent> s_channel;
		
		/// <summary>
		/// Stores the channel requirement smart property
		/// </summary>
		private static readonly SmartProperty<ChannelRequirement,EncodeChannelContent> s_channelRequirement;
		
		/// <summary>
		/// Initializes the smart properties
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static EncodeChannelContent() {
			// Expression tree for the Channel getter; the reflected "get_Channel" name must match
			// the property.
			var parameter=Expression.Parameter(typeof(EncodeChannelContent),"content");
			var output=Expression.Lambda<Func<EncodeChannelContent,ChannelKey>>(
				Expression.Property(
					parameter,
					typeof(EncodeChannelContent).GetMethod("get_Channel")
				),
				parameter
			);
			// The change callback refreshes the requirement key before raising ChannelChanged.
			s_channel=SetupElement.CreateProperty<ChannelKey,EncodeChannelContent>(
				output,
				new ResourceKeyData<EncodeChannelContent,ChannelKey>((content,key)=>content.OnChannelChanged(EventArgs.Empty))
			);
			s_channelRequirement=SetupElement.CreateHiddenProperty<ChannelRequirement,EncodeChannelContent>(
				new SmartPropertyData<EncodeChannelContent,ChannelRequirement>()
			);
			s_channel.LinkErrorsFrom(s_channelRequirement);
		}
		
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Creates a new <see cref="EncodeChannelContent"/>
		/// </summary>
		/// <param name="measuresAreInBits">True if and only if measures are in bits instead of samples</param>
		internal EncodeChannelContent(bool measuresAreInBits):base(measuresAreInBits) {
			// Unlike the bit-field stream, the required quantity follows this stream's Quantity
			// and is refreshed when it changes or is loaded.
			s_channelRequirement.SetValue(this,new ChannelRequirement(
				KeyValidation.None|KeyValidation.None,
				FixedRequirements.None
			){
				PreferredRateConstraintApplies=true,
				GiveErrorIfFailToMeetPreferredRate=false,
				IsRequiredOnSystem=true,
				Quantity=Quantity,
				QuantityConstraintApplies=true
			});
		}
		
		#endregion
		
		#region Persistence
		
		/// <summary>
		/// Reads data into this object from a stream
		/// </summary>
		/// <param name="reader">The reader</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Deserialize(BinaryReader reader) {
			// The version comes first, so a newer format is rejected before the base data is read.
			int serializedVersion=reader.ReadInt32();
			if(serializedVersion>s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			// Order mirrors Serialize: version, base data (which carries Quantity), then the
			// channel key.
			base.Deserialize(reader);
			s_channel.Read(this,reader);
			// Both requirement parts are refreshed after load because reading does not raise the
			// change callbacks.
			UpdateQuantityRequirement();
			UpdateChannelRequirement();
		}
		
		/// <summary>
		/// Writes data in this object to a stream
		/// </summary>
		/// <param name="writer">The writer</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Serialize(BinaryWriter writer) {
			// Raise s_currentVersion whenever the written layout changes.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_channel.Write(this,writer);
		}
		
		#endregion
		
		#region Channel
		
		/// <summary>
		/// Gets or sets the channel
		/// </summary>
		public ChannelKey Channel {
			get {
				return s_channel.GetValue(this);
			}
			set {
				if(LockedByParent)
					throw new NotEditableException();
				s_channel.SetValue(this,value);
			}
		}
		
		/// <summary>
		/// Updates the channel requirement
		/// </summary>
		private void UpdateChannelRequirement() {
			s_channelRequirement.GetValue(this).Key=Channel;
		}
		
		/// <summary>
		/// Raises the <see cref="ChannelChanged"/> event
		/// </summary>
		/// <param name="e">The event data</param>
		private void OnChannelChanged(EventArgs e) {
			UpdateChannelRequirement();
			if(ChannelChanged!=null)
				ChannelChanged(this,e);
		}
		
		#endregion

#region Overridden Events
		
		#region Quantity
		
		/// <summary>
		/// Called to notify that the quantity will change
		/// </summary>
		protected override void OnPreviewQuantityChanged() {
			base.OnPreviewQuantityChanged();
			// Copies Quantity after the base preview call, taking the value current at that
			// moment.
			UpdateQuantityRequirement();
		}
		
		/// <summary>
		/// Updates the quantity requirement
		/// </summary>
		private void UpdateQuantityRequirement() {
			s_channelRequirement.GetValue(this).Quantity=Quantity;
		}
		
		#endregion
		
		#region Rate
		
		/// <summary>
		/// Called to check if a rate is supported
		/// </summary>
		/// <param name="newRate">The new rate</param>
		protected override void OnPreviewRateChanged(int newRate) {
			// The stream rate is only a preferred channel rate; missing it gives no error.
			s_channelRequirement.GetValue(this).PreferredRate=newRate;
		}
		
		#endregion
		
		#endregion
		
		#region Overrides
		
		/// <summary>
		/// Called to get the name of this stream
		/// </summary>
		/// <returns>The name</returns>
		protected override string GetName() {
			// No channel gives a null name.
			return Channel==null?null:Channel.Name;
		}
		
		/// <summary>
		/// Called to get the type parameter to this <see cref="AbstractResourceUri"/>
		/// </summary>
		/// <returns>The type</returns>
		protected override string GetUriTypeName() {
			// Forms the URI type part; changing it alters saved resource URIs.
			return "Channel";
		}
		
		#endregion
		
		#endregion
	}
}

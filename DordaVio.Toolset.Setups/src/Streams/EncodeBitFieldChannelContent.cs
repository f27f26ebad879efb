using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
using Research = DordaVio;
namespace DordaVio.Toolset.Setups.Streams {
	/// <summary>
	/// Represents a specification for a stream to encode a bit field channel
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class EncodeBitFieldChannelContent: PacketContent {
		
		// Implementation
		private const int s_currentVersion = 1;
		
		/// <summary>
		/// Raised after the channel key changes, following the requirement update in
		/// OnChannelChanged.
		/// </summary>
		public event EventHandler ChannelChanged;
		
		#region Smart Properties
		
		#region Static
		
		/// <summary>
		/// Stores the channel smart property
		/// </summary>
		private static readonly SmartProperty<ChannelKey,EncodeBitFieldChannelContent> s_channel;
		
		/// <summary>
		/// Stores the channel requirement smart property
		/// </summary>
		private static readonly SmartProperty<ChannelRequirement,EncodeBitFieldChannelContent> s_channelRequirement;
		
		/// <summary>
		/// Initializes the smart properties
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static EncodeBitFieldChannelContent() {
			// Builds the Channel getter as an expression tree for the smart property; the
			// "get_Channel" name is resolved by reflection at type load.
			var parameter=Expression.Parameter(typeof(EncodeBitFieldChannelContent),"content");
			var output=Expression.Lambda<Func<EncodeBitFieldChannelContent,ChannelKey>>(
				Expression.Property(
					parameter,
					typeof(EncodeBitFieldChannelContent).GetMethod("get_Channel")
				),
				parameter
			);
			// Changing the channel updates the requirement key before listeners are told.
			s_channel=SetupElement.CreateProperty<ChannelKey,EncodeBitFieldChannelContent>(
				output,
				new ResourceKeyData<EncodeBitFieldChannelContent,ChannelKey>((content,key)=>content.OnChannelChanged(EventArgs.Empty))
			);
			s_channelRequirement=SetupElement.CreateHiddenProperty<ChannelRequirement,EncodeBitFieldChannelContent>(
				new SmartPropertyData<EncodeBitFieldChannelContent,ChannelRequirement>()
			);
			s_channel.LinkErrorsFrom(s_channelRequirement);
		}
		
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Creates a new <see cref="EncodeBitFieldChannelContent"/>
		/// </summary>
		/// <param name="measuresAreInBits">True if and only if measures are in bits instead of samples</param>
		internal EncodeBitFieldChannelContent(bool measuresAreInBits):base(measuresAreInBits) {
			// The editor clears the key when invalid and core validation also applies; the rate is
			// an exact-rate requirement.
			s_channelRequirement.SetValue(this,new ChannelRequirement(
				KeyValidation.None|KeyValidation.None,
				FixedRequirements.None
			){
				PreferredRateConstraintApplies=true,
				GiveErrorIfFailToMeetPreferredRate=false,
				IsRequiredOnSystem=true,
				Quantity=Research.Quantity.BitField,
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
			// The version precedes base data, so newer files fail before any read past it.
			int serializedVersion=reader.ReadInt32();
			if(serializedVersion>s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			// Read order mirrors Serialize: version, base data, channel key.
			base.Deserialize(reader);
			s_channel.Read(this,reader);
			// Loading the key bypasses the setter path, so the requirement key is refreshed here.
			UpdateChannelRequirement();
		}
		
		/// <summary>
		/// Writes data in this object to a stream
		/// </summary>
		/// <param name="writer">The writer</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Serialize(BinaryWriter writer) {
			// A layout change must raise s_currentVersion for older readers to reject it.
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
		
		#region Rate
		
		/// <summary>
		/// Called to check if a rate is supported
		/// </summary>
		/// <param name="newRate">The new rate</param>
		protected override void OnPreviewRateChanged(int newRate) {
			// The stream rate becomes the preferred channel rate; falling short is not an error
			// here.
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
			return "Bit Field";
		}
		
		#endregion
		
		#endregion
	}
}

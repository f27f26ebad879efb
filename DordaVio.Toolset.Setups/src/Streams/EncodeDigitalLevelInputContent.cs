using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.IO;
namespace DordaVio.Toolset.Setups.Streams {
	/// <summary>
	/// Represents a specification for a stream to encode a digital level input
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class EncodeDigitalLevelInputContent: DigitalLevelInputContent {
		
		// Implementation
		private const int s_currentVersion = 1;
		
		/// <summary>
		/// Raised after the input smart property changes; the requirement keys are refreshed first.
		/// </summary>
		public event EventHandler InputChanged;
		
		#region Smart Properties
		
		#region Static
		
		/// <summary>
		/// Stores the input smart property
		/// </summary>
		private static readonly SmartProperty<InputKey,EncodeDigitalLevelInputContent> s_input;
		
		/// <summary>
		/// Stores the input requirement smart property
		/// </summary>
		private static readonly SmartProperty<DigitalInputRequirement,EncodeDigitalLevelInputContent> s_inputRequirement;
		
		/// <summary>
		/// Stores the level input requirement smart property
		/// </summary>
		private static readonly SmartProperty<DigitalLevelInputRequirement,EncodeDigitalLevelInputContent> s_levelInputRequirement;
		
		/// <summary>
		/// Stores the virtual input functionality requirement smart property
		/// </summary>
		private static readonly SmartProperty<CoreFunctionalityRequirement,EncodeDigitalLevelInputContent> s_virtualInputFunctionalityRequirement;
		
		/// <summary>
		/// Initializes the smart properties
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static EncodeDigitalLevelInputContent() {
			// The Input getter is captured as an expression tree; renaming Input breaks the
			// "get_Input" lookup at type load.
			var parameter=Expression.Parameter(typeof(EncodeDigitalLevelInputContent),"content");
			var output=Expression.Lambda<Func<EncodeDigitalLevelInputContent,InputKey>>(
				Expression.Property(
					parameter,
					typeof(EncodeDigitalLevelInputContent).GetMethod("get_Input")
				),
				parameter
			);
			// The callback refreshes the requirement keys and raises InputChanged.
			s_input=SetupElement.CreateProperty<InputKey,EncodeDigitalLevelInputContent>(
				output,
				new ResourceKeyData<EncodeDigitalLevelInputContent,InputKey>((content,input)=>content.OnInputChanged(EventArgs.Empty))
			);
			s_inputRequirement=SetupElement.CreateHiddenProperty<DigitalInputRequirement,EncodeDigitalLevelInputContent>(
				new SmartPropertyData<EncodeDigitalLevelInputContent,DigitalInputRequirement>()
			);
			s_levelInputRequirement=SetupElement.CreateHiddenProperty<DigitalLevelInputRequirement,EncodeDigitalLevelInputContent>(
				new SmartPropertyData<EncodeDigitalLevelInputContent,DigitalLevelInputRequirement>()
			);
			s_virtualInputFunctionalityRequirement=SetupElement.CreateHiddenProperty<CoreFunctionalityRequirement,EncodeDigitalLevelInputContent>(
				new SmartPropertyData<EncodeDigitalLevelInputContent,CoreFunctionalityRequirement>()
			);
			s_input.LinkErrorsFrom(s_inputRequirement);
			s_input.LinkErrorsFrom(s_levelInputRequirement);
		}
		
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Creates a new <see cref="EncodeDigitalLevelInputContent"/>
		/// </summary>
		/// <param name="measuresAreInBits">True if and only if measures are in bits instead of samples</param>
		internal EncodeDigitalLevelInputContent(bool measuresAreInBits):base(measuresAreInBits) {
			// The digital input must run at one specific rate, kept by OnPreviewRateChanged.
			s_inputRequirement.SetValue(this,new DigitalInputRequirement(
				FixedRequirements.None
			));
			// KeyValidation.None leaves key checks to the digital input requirement.
			s_levelInputRequirement.SetValue(this,new DigitalLevelInputRequirement(
				KeyValidation.None,
				FixedRequirements.None
			));
			// Every instance needs the virtual digital level encode-over-CAN functionality.
			s_virtualInputFunctionalityRequirement.SetValue(this,new CoreFunctionalityRequirement(){
				Key=new CoreFunctionalityKey(CoreFunctionality.VirtualDigitalLevelInputEncodeOverCan)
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
			// The version is read before base data so newer files fail early.
			int serializedVersion=reader.ReadInt32();
			if(serializedVersion>s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			// Order mirrors Serialize: version, base data, input key.
			base.Deserialize(reader);
			s_input.Read(this,reader);
			// Requirement keys are set after the input has been read.
			UpdateInputRequirements();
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
			s_input.Write(this,writer);
		}
		
		#endregion
		
		#region Input
		
		/// <summary>
		/// Gets or sets the input to use
		/// </summary>
		public InputKey Input {
			get {
				return s_input.GetValue(this);
			}
			set {
				// Edits are refused while a parent has locked this element.
				if(LockedByParent)
					throw new NotEditableException();
				s_input.SetValue(this,value);
			}
		}
		
		/// <summary>
		/// Updates the input requirements from the current input
		/// </summary>
		private void UpdateInputRequirements() {
			s_inputRequirement.GetValue(this).Key=Input;
			s_levelInputRequirement.GetValue(this).Key=Input;
		}
		
		/// <summary>
		/// Raises the <see cref="InputChanged"/> event
		/// </summary>
		/// <param name="e">The event data</param>
		private void OnInputChanged(EventArgs e) {
			UpdateInputRequirements();
			if(InputChanged!=null)
				InputChanged(this,e);
		}
		
		#endregion
		
		#region Overridden Events
		
		/// <summary>
		/// Called to check if a rate is supported
		/// </summary>
		/// <param name="newRate">The new rate</param>
		protected override void OnPreviewRateChanged(int newRate) {
			// A rate of 50 sets minimum and maximum to 50, so only that exact rate satisfies the
			// input.
			DigitalInputRequirement requirement=s_inputRequirement.GetValue(this);
			requirement.MinimumRate=newRate;
			requirement.MaximumRate=newRate;
		}
		
		#endregion
		
		#region Overrides
		
		/// <summary>
		/// Called to get the name of this stream
		/// </summary>
		/// <returns>The name</returns>
		protected override string GetName() {
			// No input gives a null name.
			return (Input==null)?null:Input.Name;
		}
		
		/// <summary>
		/// Called to get the type parameter to this <see cref="AbstractResourceUri"/>
		/// </summary>
		/// <returns>The type</returns>
		protected override string GetUriTypeName() {
			// Forms the URI type part; changing it alters saved resource URIs.
			return "Digital Level Input";
		}
		
		#endregion
		
		#endregion
	}
}

using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.IO;
namespace DordaVio.Toolset.Setups.Streams {
	/// <summary>
	/// Represents a specification for a stream to encode an analog voltage input
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class EncodeAnalogVoltageInputContent: AnalogVoltageInputContent {
		
		// Implementation
		private const int s_currentVersion = 1;
		
		/// <summary>
		/// Raised after the input smart property changes, through the change callback registered in
		/// the static constructor.
		/// </summary>
		public event EventHandler InputChanged;
		
		#region Smart Properties
		
		#region Static
		
		/// <summary>
		/// Stores the input smart property
		/// </summary>
		private static readonly SmartProperty<InputKey,EncodeAnalogVoltageInputContent> s_input;
		
		/// <summary>
		/// Stores the input requirement smart property
		/// </summary>
		private static readonly SmartProperty<AnalogInputRequirement,EncodeAnalogVoltageInputContent> s_inputRequirement;
		
		/// <summary>
		/// Stores the voltage input requirement smart property
		/// </summary>
		private static readonly SmartProperty<AnalogVoltageInputRequirement,EncodeAnalogVoltageInputContent> s_voltageInputRequirement;
		
		/// <summary>
		/// Stores the virtual input functionality requirement smart property
		/// </summary>
		private static readonly SmartProperty<CoreFunctionalityRequirement,EncodeAnalogVoltageInputContent> s_virtualInputFunctionalityRequirement;
		
		/// <summary>
		/// Initializes the smart properties
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static EncodeAnalogVoltageInputContent() {
			// The property getter is built as an expression tree so the smart property can
			// identify Input by its accessor; renaming Input breaks the "get_Input" lookup at type
			// load rather than at compile time.
			var parameter=Expression.Parameter(typeof(EncodeAnalogVoltageInputContent),"content");
			var output=Expression.Lambda<Func<EncodeAnalogVoltageInputContent,InputKey>>(
				Expression.Property(
					parameter,
					typeof(EncodeAnalogVoltageInputContent).GetMethod("get_Input")
				),
				parameter
			);
			// The change callback refreshes the requirement keys and then raises InputChanged.
			s_input=SetupElement.CreateProperty<InputKey,EncodeAnalogVoltageInputContent>(
				output,
				new ResourceKeyData<EncodeAnalogVoltageInputContent,InputKey>((content,input)=>content.OnInputChanged(EventArgs.Empty))
			);
			// Hidden requirement properties take part in validation without appearing as editable
			// values.
			s_inputRequirement=SetupElement.CreateHiddenProperty<AnalogInputRequirement,EncodeAnalogVoltageInputContent>(
				new SmartPropertyData<EncodeAnalogVoltageInputContent,AnalogInputRequirement>()
			);
			s_voltageInputRequirement=SetupElement.CreateHiddenProperty<AnalogVoltageInputRequirement,EncodeAnalogVoltageInputContent>(
				new SmartPropertyData<EncodeAnalogVoltageInputContent,AnalogVoltageInputRequirement>()
			);
			s_virtualInputFunctionalityRequirement=SetupElement.CreateHiddenProperty<CoreFunctionalityRequirement,EncodeAnalogVoltageInputContent>(
				new SmartPropertyData<EncodeAnalogVoltageInputContent,CoreFunctionalityRequirement>()
			);
			s_input.LinkErrorsFrom(s_inputRequirement);
			s_input.LinkErrorsFrom(s_voltageInputRequirement);
		}
		
		#endregion
		
		#region Constructors
		
		/// <summary>
		/// Creates a new <see cref="EncodeAnalogVoltageInputContent"/>
		/// </summary>
		/// <param name="measuresAreInBits">True if and only if measures are in bits instead of samples</param>
		internal EncodeAnalogVoltageInputContent(bool measuresAreInBits):base(measuresAreInBits) {
			// The rate is fixed to one specific value; OnPreviewRateChanged keeps minimum and
			// maximum equal to the stream rate.
			s_inputRequirement.SetValue(this,new AnalogInputRequirement(FixedRequirements.None){
			});
			// KeyValidation.None leaves key checking to the analog input requirement.
			s_voltageInputRequirement.SetValue(this,new AnalogVoltageInputRequirement(
				KeyValidation.None,
				FixedRequirements.None
			));
			// Every instance needs the virtual analog voltage encode-over-CAN functionality,
			// whatever input is chosen.
			s_virtualInputFunctionalityRequirement.SetValue(this,new CoreFunctionalityRequirement(){
				Key=new CoreFunctionalityKey(CoreFunctionality.VirtualAnalogVoltageInputEncodeOverCan)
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
			// The version is read first, before any base data, so a file written by a newer format
			// fails before anything is consumed.
			int serializedVersion=reader.ReadInt32();
			if(serializedVersion>s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			// Read order must mirror Serialize: version, base data, then the input key.
			base.Deserialize(reader);
			s_input.Read(this,reader);
			// Reading the input does not refresh the requirements, so their keys are set here
			// after load.
			UpdateInputRequirements();
		}
		
		/// <summary>
		/// Writes data in this object to a stream
		/// </summary>
		/// <param name="writer">The writer</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
		protected override void Serialize(BinaryWriter writer) {
			// Any change to the written layout needs a higher s_currentVersion so older readers
			// reject it.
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
			s_voltageInputRequirement.GetValue(this).Key=Input;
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
		/// Called to notify that the termination will change
		/// </summary>
		protected override void OnPreviewTerminationChanged() {
			base.OnPreviewTerminationChanged();
			// Runs before the termination changes; it reads Termination after the base call, so
			// the value copied is whatever the base leaves current at that point.
			s_inputRequirement.GetValue(this).Termination=Termination;
		}
		
		/// <summary>
		/// Called to notify that the termination resistance will change
		/// </summary>
		protected override void OnPreviewTerminationResistanceChanged() {
			base.OnPreviewTerminationResistanceChanged();
			// Same ordering as termination: the resistance is copied after the base preview call.
			s_inputRequirement.GetValue(this).TerminationResistance=TerminationResistance;
		}
		
		/// <summary>
		/// Called to check if a rate is supported
		/// </summary>
		/// <param name="newRate">The new rate</param>
		protected override void OnPreviewRateChanged(int newRate) {
			// A rate of, say, 100 sets both minimum and maximum to 100, demanding that exact rate
			// from the input.
			AnalogInputRequirement requirement=s_inputRequirement.GetValue(this);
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
			// With no input chosen the stream has no name.
			return Input==null?null:Input.Name;
		}
		
		/// <summary>
		/// Called to get the type parameter to this <see cref="AbstractResourceUri"/>
		/// </summary>
		/// <returns>The type</returns>
		protected override string GetUriTypeName() {
			// This text forms the type part of the resource URI, so changing it changes URIs of
			// saved references.
			return "Analog Voltage Input";
		}
		
		#endregion
		
		#endregion
	}
}

using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>Describes a digital input that returns edge count, leading edge time, and pulse width data in addition to a floating point value checked to be logic 1 state or not (both are active).</summary>
	[IOElementCategoryAttribute("{CFA3FC5D-9CCD-4740-8AF3-BEE26CB1CB95}")]
	[SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public abstract class DigitalBeaconInput : DigitalInput
	{
		private const int s_currentVersion = 1;

		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_signalLevel = CreateProperty<Channel, DigitalBeaconInput>( input => input.SignalLevel, new SmartPropertyData<DigitalBeaconInput, Channel>() );
		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_trailingEdgeCount = CreateProperty<Channel, DigitalBeaconInput>( input => input.TrailingEdgeCount, new SmartPropertyData<DigitalBeaconInput, Channel>() );
		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_leadingEdgeTime = CreateProperty<Channel, DigitalBeaconInput>( input => input.LeadingEdgeTime, new SmartPropertyData<DigitalBeaconInput, Channel>() );
		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_pulseDuration = CreateProperty<Channel, DigitalBeaconInput>( input => input.PulseDuration, new SmartPropertyData<DigitalBeaconInput, Channel>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_signalLevelRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_trailingEdgeCountRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_leadingEdgeTimeRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_pulseDurationRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_signalLevelOnSystemRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_trailingEdgeCountOnSystemRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_leadingEdgeTimeOnSystemRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<ChannelRequirement, DigitalBeaconInput> s_pulseDurationOnSystemRequirement = CreateHiddenProperty<ChannelRequirement, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, ChannelRequirement>() );
		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_rawLeadingEdgeTimeValue = CreateHiddenProperty<Channel, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, Channel>() );
		private static readonly SmartProperty<Channel, DigitalBeaconInput> s_rawPulseDurationValue = CreateHiddenProperty<Channel, DigitalBeaconInput>( new SmartPropertyData<DigitalBeaconInput, Channel>() );

		/// <summary>
		/// These default to true so that a construction path which never calibrates the timing
		/// channels still reports identity calibration.
		/// </summary>
		private bool m_leadingEdgeTimeUsesNullNormalization = true;
		private bool m_pulseDurationUsesNullNormalization = true;

		#region Construction

		/// <summary>
		/// Initializes a new instance of the DigitalBeaconInput class, with the default rate capabilities.
		/// </summary>
		/// <param name="name">The name of the input.</param>
		/// <param name="description">The human readable description of the input.</param>
		/// <param name="minRate">The minimum possible sample rate.</param>
		/// <param name="maxRate">The maximum possible sample rate.</param>
		/// <param name="signalLevelDataType">The data type to store the floating point value.</param>
		/// <param name="trailingEdgeCountDataType">The data type to store edge counts.</param>
		/// <param name="leadingEdgeTimeDataType">The data type to store edge timestamps.</param>
		/// <param name="pulseDurationDataType">The data type to store pulse durations.</param>
		/// <remarks>
		/// Support of this constructor is in progress.  It will be removed before Toolset version 4001.
		/// </remarks>
		[Obsolete("Use constructor giving normalization gains", true)]
		protected DigitalBeaconInput( string name, string description, int minRate, int maxRate, DataType signalLevelDataType, DataType trailingEdgeCountDataType, DataType leadingEdgeTimeDataType, DataType pulseDurationDataType )
			: this( name, description, minRate, maxRate )
		{
			// This obsolete path creates plain channels and no raw channels, so
			// RawLeadingEdgeTimeValue and RawPulseDurationValue stay unset here.
			CreateNormalizedPort( s_signalLevel, s_signalLevelRequirement, InputNames.ConstructSignalLevelName( Name ), String.Empty, signalLevelDataType );
			CreateNormalizedPort( s_trailingEdgeCount, s_trailingEdgeCountRequirement, InputNames.ConstructTrailingEdgeCountName( Name ), IOResources.CountsUnitString, trailingEdgeCountDataType );
			CreateNormalizedPort( s_leadingEdgeTime, s_leadingEdgeTimeRequirement, InputNames.ConstructLeadingEdgeTimeName( Name ), Quantity.Time, leadingEdgeTimeDataType );
			CreateNormalizedPort( s_pulseDuration, s_pulseDurationRequirement, InputNames.ConstructPulseDurationName( Name ), Quantity.Time, pulseDurationDataType );
		}

		/// <summary>
		/// Initializes a new instance of the DigitalBeaconInput class, with the default rate capabilities.
		/// </summary>
		/// <param name="name">The name of the input.</param>
		/// <param name="description">The human readable description of the input.</param>
		/// <param name="minRate">The minimum possible sample rate.</param>
		/// <param name="maxRate">The maximum possible sample rate.</param>
		/// <param name="signalLevelDataType">The data type to store the floating point value.</param>
		/// <param name="trailingEdgeCountDataType">The data type to store edge counts.</param>
		/// <param name="leadingEdgeTimeDataType">The data type to store leading edge time in timebase units.</param>
		/// <param name="pulseDurationDataType">The data type to store pulse duration in timebase units.</param>
		/// <param name="rawLeadingEdgeTimeDataType">The data type for the raw channel on which leading edge time is calculated.</param>
		/// <param name="rawPulseDurationDataType">The data type for the raw channel on which pulse duration is calculated.</param>
		/// <param name="leadingEdgeTimeGain">Leading edge time gain.</param>
		/// <param name="leadingEdgeTimeOffset">Leading edge time offset.</param>
		/// <param name="pulseDurationGain">Pulse duration gain.</param>
		/// <param name="pulseDurationOffset">Pulse duration offset.</param>
		/// <remarks>
		/// Creates a single new interface with given gain and offset on the 16-bit raw signed integer from hardware.
		/// <para>These channels are created:</para>
		/// <list type="bullet">
		/// <item>&lt;inputname&gt;   -&gt; Digitized signal: the supplied value-to-value calibration function is applied on the ADC-rec</item>
		/// <item>&lt;inputname&gt;.TrailingEdgeCount -&gt; trailing edge count in counts</item>
		/// <item>&lt;inputname&gt;.LeadingEdgeTime -&gt; leading edge time after calibration in seconds, microseconds, etc</item>
		/// <item>&lt;inputname&gt;.PulseDuration -&gt; pulse duration calibrated using the time axis calibration function from the hardware setup</item>
		/// </list>
		/// <para>Locked and hidden auxiliary raw channels are created for LeadingEdgeTime and PulseDuration.</para>
		/// </remarks>
		protected DigitalBeaconInput( string name, string description, int minRate, int maxRate, DataType signalLevelDataType, DataType trailingEdgeCountDataType, DataType leadingEdgeTimeDataType, DataType pulseDurationDataType, DataType rawLeadingEdgeTimeDataType, DataType rawPulseDurationDataType, double leadingEdgeTimeGain, double leadingEdgeTimeOffset, double pulseDurationGain, double pulseDurationOffset )
			: this( name, description, minRate, maxRate )
		{
			CreateSimplePort( s_signalLevel, s_signalLevelRequirement, InputNames.ConstructSignalLevelName( Name ), String.Empty, signalLevelDataType );
			CreateSimplePort( s_trailingEdgeCount, s_trailingEdgeCountRequirement, InputNames.ConstructTrailingEdgeCountName( Name ), IOResources.CountsUnitString, trailingEdgeCountDataType );

			m_rawLeadingEdgeTimeChannelKey = new ChannelKey( InputNames.ConstructRawLeadingEdgeTimeName( Name ) );
			// The lambda reads the field on each call rather than capturing today's key, so the
			// calibrated channel follows the new raw key after OnPreviewNameChanged replaces the
			// field. The field must therefore be assigned on the line above, before this call runs
			// getRawKey.
			CreateCalibratedPort( s_rawLeadingEdgeTimeValue, s_leadingEdgeTime, s_leadingEdgeTimeRequirement, () => m_rawLeadingEdgeTimeChannelKey, InputNames.ConstructLeadingEdgeTimeName( Name ), rawLeadingEdgeTimeDataType, leadingEdgeTimeDataType, leadingEdgeTimeGain, leadingEdgeTimeOffset );
			// The flag is true only for an exact identity calibration, where the calibrated value
			// equals the raw value. For example, gain 1.0 with offset 0.0 gives true, while gain
			// 0.000001 with offset 0.0 gives false. UpdateOnSystemRequirements passes this flag on
			// when it picks the key the hardware must provide.
			m_leadingEdgeTimeUsesNullNormalization = ( leadingEdgeTimeGain == 1.0 ) && ( leadingEdgeTimeOffset == 0.0 );

			m_rawPulseDurationChannelKey = new ChannelKey( InputNames.ConstructRawPulseDurationName( Name ) );
			CreateCalibratedPort( s_rawPulseDurationValue, s_pulseDuration, s_pulseDurationRequirement, () => m_rawPulseDurationChannelKey, InputNames.ConstructPulseDurationName( Name ), rawPulseDurationDataType, pulseDurationDataType, pulseDurationGain, pulseDurationOffset );
			m_pulseDurationUsesNullNormalization = ( pulseDurationGain == 1.0 ) && ( pulseDurationOffset == 0.0 );
		}

		private readonly InputValueChangedEventArgsHelper m_signalLevelValueChangedHelper = new InputValueChangedEventArgsHelper();
		private readonly InputValueChangedEventArgsHelper m_trailingEdgeCountValueChangedHelper = new InputValueChangedEventArgsHelper();
		private readonly InputValueChangedEventArgsHelper m_leadingEdgeTimeValueChangedHelper = new InputValueChangedEventArgsHelper();
		private readonly InputValueChangedEventArgsHelper m_pulseDurationValueChangedHelper = new InputValueChangedEventArgsHelper();

		/// <summary>
		/// Every public constructor chains here first, so the requirement objects exist before
		/// CreatePort and CreateCalibratedPort write their Key. Without them, GetValue would have
		/// no requirement to update.
		/// </summary>
		private DigitalBeaconInput( string name, string description, int minRate, int maxRate )
			: base( name, description, minRate, maxRate, s_availableConditioningModes )
		{
			// Each visible channel is mandatory. Its Key starts unset and is filled in when the
			// matching port is created.
			s_signalLevelRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_trailingEdgeCountRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_leadingEdgeTimeRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_pulseDurationRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );

			// The on-system requirements start optional with no key. UpdateOnSystemRequirements
			// sets or clears their keys whenever the input's required-on-system state or name
			// changes.
			s_signalLevelOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_trailingEdgeCountOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_leadingEdgeTimeOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_pulseDurationOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
		}
		#endregion

		#region Utilities

		private void CreateNormalizedPort( SmartProperty<Channel, DigitalBeaconInput> channelProperty, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement, string name, Quantity quantity, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new Channel( name, quantity, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		private void CreateNormalizedPort( SmartProperty<Channel, DigitalBeaconInput> channelProperty, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement, string name, string userUnit, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new Channel( name, userUnit, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		private void CreateSimplePort( SmartProperty<Channel, DigitalBeaconInput> channelProperty, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement, string name, string userUnit, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new RawIOChannel( name, userUnit, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		/// <summary>
		/// The order here is: store the channel, point the requirement at its name, then lock and
		/// register. The requirement key is built from the final channel name.
		/// </summary>
		private void CreatePort( SmartProperty<Channel, DigitalBeaconInput> channelProperty, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement, Channel channel )
		{
			channelProperty.SetValue( this, channel );

			// Ensure requirements agree with the new channels
			requirement.GetValue( this ).Key = new ChannelKey( channel.Name );

			channel.Lock();
			RegisterPort( channel, false );
		}

		/// <summary>
		/// This creates two channels. The first is a hidden raw channel that holds the hardware
		/// value. The second is a visible calibrated channel that computes value = raw * gain +
		/// offset from it.
		/// </summary>
		private void CreateCalibratedPort( SmartProperty<Channel, DigitalBeaconInput> rawChannelProperty, SmartProperty<Channel, DigitalBeaconInput> channelProperty, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement, Func<ChannelKey> getRawKey, string name, DataType rawDataType, DataType dataType, double gain, double offset )
		{
			ChannelKey rawKey = getRawKey();

			// The raw channel is named from the shared key, so the calibrated channel's input
			// lookup and the raw channel always agree on the name.
			Channel rawChannel = new FixedQuantityRawIOChannel( IOResources.RawUnitName, AvailableMinimumRate, AvailableMaximumRate, rawDataType ) { Name = rawKey.Name };
			rawChannelProperty.SetValue( this, rawChannel );
			rawChannel.Lock();
			// The raw channel is registered with true, while visible channels use false.
			RegisterPort( rawChannel, true );

			// FunctionType is set to GainOffset so that Function is the gain/offset function that
			// the next line casts to.
			CalibratedChannel channel = new CalibratedChannel( Quantity.None, AvailableMinimumRate, AvailableMaximumRate, getRawKey ) { DataType = dataType, FunctionType = Functions.FunctionType.GainOffset, Name = name, Quantity = Quantity.Time, OutputUnit =  Unit.None };
			Functions.GainOffsetFunction function = channel.Function as Functions.GainOffsetFunction;
			function.Gain = gain;
			function.Offset = offset;
			channelProperty.SetValue( this, channel );

			// Ensure requirements agree with the new channels:
			requirement.GetValue( this ).Key = new ChannelKey( channel.Name );

			channel.Lock();
			RegisterPort( channel, false );
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Serialize object from a file.
		/// </summary>
		/// <param name="reader">The reader.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize( BinaryReader reader )
		{
			// Version 1
			int version = reader.ReadInt32();
			// Files written by newer versions are refused. Files of this version or older are read
			// on. The version number comes before the base data, matching the order used in
			// Serialize.
			if ( version > s_currentVersion ) throw new IOException( PersistenceVersionTooNew );

			base.Deserialize( reader );
		}

		/// <summary>
		/// Serialize object to a file.
		/// </summary>
		/// <param name="writer">The writer.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize( BinaryWriter writer )
		{
			// Version 1
			writer.Write( s_currentVersion );

			// The version is written first. Deserialize reads it before it calls base.Deserialize.
			base.Serialize( writer );
		}
		#endregion

		#region Requirements

		/// <summary>Gets the signal level channel.</summary>
		/// <value>
		/// The signal level channel.
		/// </value>
		public Channel SignalLevel
		{
			get { return s_signalLevel.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the SignalLevel channel of a generic input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the SignalLevel channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey SignalLevelKey( InputKey input )
		{
			// A null input is rejected before its Name is read.
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructSignalLevelName( input.Name ) );
		}

		/// <summary>Gets the trailing edge count channel.</summary>
		/// <value>
		/// The trailing edge count channel.
		/// </value>
		public Channel TrailingEdgeCount
		{
			get { return s_trailingEdgeCount.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the TrailingEdgeCount channel of a generic input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the TrailingEdgeCount channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey TrailingEdgeCountKey( InputKey input )
		{
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructTrailingEdgeCountName( input.Name ) );
		}

		/// <summary>Gets the leading edge time channel.</summary>
		/// <value>
		/// The leading edge time channel.
		/// </value>
		public Channel LeadingEdgeTime
		{
			get { return s_leadingEdgeTime.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the LeadingEdgeTime channel of a generic input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the LeadingEdgeTime channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey LeadingEdgeTimeKey( InputKey input )
		{
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructLeadingEdgeTimeName( input.Name ) );
		}

		/// <summary>Gets the pulse duration channel.</summary>
		/// <value>
		/// The pulse duration channel.
		/// </value>
		public Channel PulseDuration
		{
			get { return s_pulseDuration.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the PulseDuration channel of a generic input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the PulseDuration channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey PulseDurationKey( InputKey input )
		{
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructPulseDurationName( input.Name ) );
		}
		#endregion

		#region Events

		/// <summary>
		/// Occurs when a new floating point value is returned from the beaconing input.
		/// </summary>
		public event EventHandler<InputValueChangedEventArgs> SignalLevelValueChanged;

		/// <summary>
		/// Occurs when a new value is returned from the TrailingEdgeCount sub-channel.
		/// </summary>
		public event EventHandler<InputValueChangedEventArgs> TrailingEdgeCountValueChanged;

		/// <summary>
		/// Occurs when a new value is returned from the LeadingEdgeTime sub-channel.
		/// </summary>
		public event EventHandler<InputValueChangedEventArgs> LeadingEdgeTimeValueChanged;

		/// <summary>
		/// Occurs when a new value is returned from the PulseDuration sub=-channel.
		/// </summary>
		public event EventHandler<InputValueChangedEventArgs> PulseDurationValueChanged;

		/// <summary>
		/// Called when the SignalLevel value changes.
		/// </summary>
		/// <param name="value">The new value.</param>
		protected virtual void OnSignalLevelValueChanged( double value )
		{
			EventHandler<InputValueChangedEventArgs> dele = SignalLevelValueChanged;
			// The handler is copied to a local so that an unsubscribe between the null check and
			// the call cannot leave it null. Each event has its own helper that builds its
			// arguments.
			if ( dele != null ) dele( this, m_signalLevelValueChangedHelper.SetValue( value ) );
		}

		/// <summary>
		/// Called when the TrailingEdgeCount value changes.
		/// </summary>
		/// <param name="value">The value.</param>
		protected virtual void OnTrailingEdgeCountValueChanged( double value )
		{
			EventHandler<InputValueChangedEventArgs> dele = TrailingEdgeCountValueChanged;
			if ( dele != null ) dele( this, m_trailingEdgeCountValueChangedHelper.SetValue( value ) );
		}

		/// <summary>
		/// Called when the LeadingEdgeTime value changes.
		/// </summary>
		/// <param name="value">The value.</param>
		protected virtual void OnLeadingEdgeTimeValueChanged( double value )
		{
			EventHandler<InputValueChangedEventArgs> dele = LeadingEdgeTimeValueChanged;
			if ( dele != null ) dele( this, m_leadingEdgeTimeValueChangedHelper.SetValue( value ) );
		}

		/// <summary>
		/// Called when the PulseDuration value changes.
		/// </summary>
		/// <param name="value">The value.</param>
		protected virtual void OnPulseDurationValueChanged( double value )
		{
			EventHandler<InputValueChangedEventArgs> dele = PulseDurationValueChanged;
			if ( dele != null ) dele( this, m_pulseDurationValueChangedHelper.SetValue( value ) );
		}
		#endregion

		#region Raw Values

		/// <summary>Gets the raw leading edge time value if LeadingEdgeTime is calibrated; null otherwise.</summary>
		/// <value>
		/// The raw leading edge time value.
		/// </value>
		public Channel RawLeadingEdgeTimeValue
		{
			get { return s_rawLeadingEdgeTimeValue.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the raw LeadingEdgeTime channel of a generic input.
		/// Returns the key of the uncalibrated LeadingEdgeTime even if LeadingEdgeTime is calibrated.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the raw LeadingEdgeTime channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey RawLeadingEdgeTimeValueKey( InputKey input )
		{
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructRawLeadingEdgeTimeName( input.Name ) );
		}

		/// <summary>Gets the raw pulse duration value if PulseDuration is calibrated; null otherwise.</summary>
		/// <value>
		/// The raw pulse duration value.
		/// </value>
		public Channel RawPulseDurationValue
		{
			get { return s_rawPulseDurationValue.GetValue( this ); }
		}

		/// <summary>
		/// Gets the key of the raw PulseDuration channel of a generic input.
		/// Returns the key of the uncalibrated PulseDuration even if PulseDuration is calibrated.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The key of the raw PulseDuration channel of a generic input.</returns>
		[SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
		public static ChannelKey RawPulseDurationValueKey( InputKey input )
		{
			if ( input == null ) throw new ArgumentNullException( "input" );

			return new ChannelKey( InputNames.ConstructRawPulseDurationName( input.Name ) );
		}
		#endregion

		#region Element implementation

		/// <summary>Gets the name of the type of this hardware element.</summary>
		/// <value>
		/// The name of the type.
		/// </value>
		public override string TypeName
		{
			get { return IOResources.DigitalBeaconInputTypeName; }
		}

		/// <summary>Gets a flag indicating whether this element is required to be present on the hardware, i.e. the setup cannot be committed and no tasks tied to this setup can be armed unless this element and all other required elements are present.</summary>
		/// <value>
		/// 	<c>true</c> if this instance is required on the hardware; otherwise, <c>false</c>.
		/// </value>
		public override bool IsRequiredOnSystem
		{
			// The input counts as required if any of its ports is required, even when the base
			// type does not require it.
			get { return ( ArePortsRequiredOnSystem || base.IsRequiredOnSystem ); }
		}

		/// <summary>Called when the IsRequiredOnSystem property changes.</summary>
		/// <param name="e">Not used.</param>
		protected override void OnIsRequiredOnSystemChanged( EventArgs e )
		{
			// Base handling runs first, so IsRequiredOnSystem already holds the new state when the
			// keys are rebuilt.
			base.OnIsRequiredOnSystemChanged( e );
			UpdateOnSystemRequirements();
		}

		bool m_updatingOnSystemRequirements;
		private ChannelKey m_rawLeadingEdgeTimeChannelKey;
		private ChannelKey m_rawPulseDurationChannelKey;

		/// <summary>
		/// This method fills the on-system keys only while IsRequiredOnSystem is true. Otherwise
		/// all four end up null and the hardware is asked for none of these channels.
		/// </summary>
		private void UpdateOnSystemRequirements()
		{
			// The guard turns a nested call into a no-op while an update is in progress, so
			// assigning keys below cannot recurse back into this method.
			if ( !m_updatingOnSystemRequirements )
			{
				m_updatingOnSystemRequirements = true;

				// All four keys are cleared before the new ones are worked out. When the input is
				// no longer required, this leaves them null.
				s_signalLevelOnSystemRequirement.GetValue( this ).Key = null;
				s_trailingEdgeCountOnSystemRequirement.GetValue( this ).Key = null;
				s_leadingEdgeTimeOnSystemRequirement.GetValue( this ).Key = null;
				s_pulseDurationOnSystemRequirement.GetValue( this ).Key = null;

				ChannelKey signalLevelKey = null;
				ChannelKey trailingEdgeCountKey = null;
				ChannelKey leadingEdgeTimeKey = null;
				ChannelKey pulseDurationKey = null;

				if ( IsRequiredOnSystem )
				{
					signalLevelKey = new ChannelKey( SignalLevel.Name );
					trailingEdgeCountKey = new ChannelKey( TrailingEdgeCount.Name );

					// Timing channels can be backed by a raw hardware channel. The raw channel,
					// the calibrated channel and the identity-calibration flag are handed over
					// together so the right key can be chosen.
					leadingEdgeTimeKey = DetermineRawOrNormalizedChannelRequiredOnBox( RawLeadingEdgeTimeValue, LeadingEdgeTime, m_leadingEdgeTimeUsesNullNormalization );
					pulseDurationKey = DetermineRawOrNormalizedChannelRequiredOnBox( RawPulseDurationValue, PulseDuration, m_pulseDurationUsesNullNormalization );
				}

				s_signalLevelOnSystemRequirement.GetValue( this ).Key = signalLevelKey;
				s_trailingEdgeCountOnSystemRequirement.GetValue( this ).Key = trailingEdgeCountKey;
				s_leadingEdgeTimeOnSystemRequirement.GetValue( this ).Key = leadingEdgeTimeKey;
				s_pulseDurationOnSystemRequirement.GetValue( this ).Key = pulseDurationKey;

				// The flag is reset only on normal exit. If an exception is thrown above, later
				// calls stay no-ops.
				m_updatingOnSystemRequirements = false;
			}
		}

		/// <summary>Called when the PreviewName property changes.</summary>
		/// <param name="e">Not used.</param>
		/// <remarks>
		/// Allows implementors to immediately commit the name change.
		/// </remarks>
		protected override void OnPreviewNameChanged( EventArgs e )
		{
			// Every derived channel name is rebuilt from the new Name, so channel names always
			// follow the input's name.
			base.OnPreviewNameChanged( e );

			string rawLeadingEdgeTimeName = InputNames.ConstructRawLeadingEdgeTimeName( Name );
			string rawPulseDurationName = InputNames.ConstructRawPulseDurationName( Name );
			// The key fields are replaced before any channel is renamed. The calibrated channels
			// read their raw key through these fields when their rename refreshes their input.
			m_rawLeadingEdgeTimeChannelKey = new ChannelKey( rawLeadingEdgeTimeName );
			m_rawPulseDurationChannelKey = new ChannelKey( rawPulseDurationName );

			RenameChannel( SignalLevel, InputNames.ConstructSignalLevelName( Name ), s_signalLevelRequirement );
			RenameChannel( TrailingEdgeCount, InputNames.ConstructTrailingEdgeCountName( Name ), s_trailingEdgeCountRequirement );
			RenameChannel( LeadingEdgeTime, InputNames.ConstructLeadingEdgeTimeName( Name ), s_leadingEdgeTimeRequirement );
			RenameChannel( PulseDuration, InputNames.ConstructPulseDurationName( Name ), s_pulseDurationRequirement );

			// Raw channels carry no requirement property, so null is passed and only the name
			// changes.
			RenameChannel( RawLeadingEdgeTimeValue, rawLeadingEdgeTimeName, null );
			RenameChannel( RawPulseDurationValue, rawPulseDurationName, null );

			// Requirements are only rebuilt once the element has been initialized.
			if ( HasBeenInitialized )
			{
				UpdateOnSystemRequirements();
			}
		}

		private void RenameChannel( Channel channel, string name, SmartProperty<ChannelRequirement, DigitalBeaconInput> requirement )
		{
			// Nothing happens when the channel is absent, as with raw channels on the obsolete
			// path, or when the name is already correct.
			if ( ( channel != null ) && ( channel.Name != name ) )
			{
				channel.RenameInternal( name );

				if ( requirement != null )
				{
					// The requirement key is rebuilt from the new name, so the requirement keeps
					// pointing at the renamed channel.
					requirement.GetValue( this ).Key = new ChannelKey( channel.Name );
				}

				CalibratedChannel calibratedChannel = channel as CalibratedChannel;
				// After a rename, a calibrated channel refreshes its input variable.
				if ( calibratedChannel != null ) calibratedChannel.UpdateInputVariable();
			}
		}
		#endregion

		/// <summary>
		/// Only the Active conditioning mode is offered. The base constructor receives this list,
		/// and static initializers have already run by the time any instance is built.
		/// </summary>
		private static readonly IEnumerable<DigitalInputConditioningMode> s_availableConditioningModes = new List<DigitalInputConditioningMode> { DigitalInputConditioningMode.Active };

	}
}

/*
 * Models a digital pulse input port as a set of locked channels named from the element's name: a
 * count channel plus last edge time and frequency channels. In the calibrated constructor, the
 * last edge time and frequency channels are gain/offset channels, each fed by a raw channel
 * registered alongside it. The private constructor stores the frequency limits and creates the
 * requirement objects that the port helpers then fill with channel keys, so it runs before any
 * port is created. Renaming rebuilds every channel name and key, and a change in on-system need
 * rewrites three on-system requirements. Serialization puts a version number in front of the base
 * payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>Represents a digital pulse input port</summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
	[IOElementCategory( "{77359B08-1A1E-4d0f-AB00-7E2F4363438D}" )]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public abstract class DigitalPulseInput : DigitalInput
	{
		/// <summary>
		/// Written ahead of the base data by Serialize. Deserialize rejects a stored version larger
		/// than this, so a stream holding 1 or less is read and one holding 2 throws.
		/// </summary>
		private const int s_currentVersion = 1;

		#region Construction

		#region Base Constructor

		/// <summary>
		/// The attribute's error flag is true, so any call to this overload fails to compile. It
		/// builds all three channels as plain normalized channels with no raw channels or
		/// calibration, and both null-normalization flags keep their initial value of true.
		/// </summary>
		[Obsolete("Use constructor giving normalization gains", true)]
		protected DigitalPulseInput(
			string							name,
			string							description,
			int								minRate,
			int								maxRate,
			IEnumerable<DigitalInputConditioningMode> availableConditioningModes,
			DataType						countDataType,
			DataType						lastEdgeTimeDataType,
			DataType						frequencyDataType,
			double                          minMeasurableFrequency,
			double							maxMeasurableFrequency
			)
			:this( name, description, minRate, maxRate, availableConditioningModes, minMeasurableFrequency, maxMeasurableFrequency )
		{
			// Count uses the unit-string overload, while last edge time and frequency use the
			// Quantity overload.
			CreateNormalizedPort( s_count,			s_countRequirement,				InputNames.ConstructCountName( Name ),			IOResources.CountsUnitString,						countDataType );
			CreateNormalizedPort( s_lastEdgeTime,	s_lastEdgeTimeRequirement,		InputNames.ConstructLastEdgeTimeName( Name ),	Quantity.Time,										lastEdgeTimeDataType );
			CreateNormalizedPort( s_frequency,		s_frequencyRequirement,			InputNames.ConstructFrequencyName( Name ),		Quantity.Frequency,									frequencyDataType );
		}

		/// <summary>
		/// Count is a RawIOChannel here, while last edge time and frequency are each split into a
		/// raw channel and a gain/offset CalibratedChannel. Chaining to the private constructor
		/// first ensures the requirement objects exist before the helpers write keys into them.
		/// </summary>
		protected DigitalPulseInput(
			string							name,
			string							description,
			int								minRate,
			int								maxRate,
			IEnumerable<DigitalInputConditioningMode> availableConditioningModes,
			DataType						countDataType,
			DataType						lastEdgeTimeDataType,
			DataType						frequencyDataType,
			DataType                        rawLastEdgeTimeDataType,
			DataType                        rawFrequencyDataType,
			double                          minMeasurableFrequency,
			double							maxMeasurableFrequency,
			double							lastEdgeTimeGain, 
			double							lastEdgeTimeOffset,
			double							frequencyGain,
			double							frequencyOffset
			)
			:this( name, description, minRate, maxRate, availableConditioningModes, minMeasurableFrequency, maxMeasurableFrequency )
		{
			CreateSimplePort( s_count,			s_countRequirement,				InputNames.ConstructCountName( Name ),									IOResources.CountsUnitString,	countDataType );
			// Must be assigned before CreateCalibratedPort, which invokes the lambda at once to
			// name the raw channel. Because the lambda reads the field rather than a copied value,
			// the calibrated channel keeps seeing whatever key OnPreviewNameChanged stores later.
			m_rawLastEdgeTimeChannelKey         = new ChannelKey( InputNames.ConstructRawLastEdgeTimeName( Name ) );
			CreateCalibratedPort( s_rawLastEdgeTimeValue,		s_lastEdgeTime,		s_lastEdgeTimeRequirement,		() => m_rawLastEdgeTimeChannelKey,		InputNames.ConstructLastEdgeTimeName( Name ),	Quantity.Time,		Unit.None,	rawLastEdgeTimeDataType,	lastEdgeTimeDataType,	lastEdgeTimeGain,	lastEdgeTimeOffset );
			// An exact comparison: gain 1 with offset 0 gives true, while gain 1.0001 or offset
			// 0.5 gives false. UpdateOnSystemRequirements uses the flag to choose between the raw
			// and the normalized last edge time channel.
			m_lastEdgeTimeUsesNullNormalization = lastEdgeTimeGain == 1d && lastEdgeTimeOffset == 0d;

			m_rawFrequencyChannelKey            = new ChannelKey( InputNames.ConstructRawFrequencyName( Name ) );
			CreateCalibratedPort( s_rawFrequencyValue,			s_frequency,		s_frequencyRequirement,			() => m_rawFrequencyChannelKey,			InputNames.ConstructFrequencyName( Name ),		Quantity.Frequency,		Unit.None,	rawFrequencyDataType,		frequencyDataType,		frequencyGain,	frequencyOffset );
			m_frequencyUsesNullNormalization    = frequencyGain == 1d && frequencyOffset == 0d;
		}

		/// <summary>
		/// The true defaults stand for the obsolete constructor path, which takes no gain or
		/// offset.
		/// </summary>
		private bool m_lastEdgeTimeUsesNullNormalization = true;
		private bool m_frequencyUsesNullNormalization = true;
		/// <summary>
		/// These hold the current raw channel keys. Calibrated channels read them through lambdas,
		/// and a rename replaces them.
		/// </summary>
		private ChannelKey m_rawFrequencyChannelKey;
		private ChannelKey m_rawLastEdgeTimeChannelKey;

		/// <summary>
		/// Shared setup for both public constructors. The main requirements use ErrorWhenNoKey,
		/// while the on-system requirements use KeyValidation.None because their keys stay null
		/// until UpdateOnSystemRequirements assigns them.
		/// </summary>
		private DigitalPulseInput(
			string							name,
			string							description,
			int								minRate,
			int								maxRate,
			IEnumerable<DigitalInputConditioningMode> availableConditioningModes,
			double                          minMeasurableFrequency,
			double							maxMeasurableFrequency
			)
			:base( name, description, minRate, maxRate, availableConditioningModes )
		{
			MaximumMeasurableFrequency	= maxMeasurableFrequency;
			MinimumMeasurableFrequency	= minMeasurableFrequency;

			// These must be set before any CreatePort or CreateCalibratedPort call, because both
			// read requirement.GetValue(this) and write its Key.
			s_countRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_lastEdgeTimeRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_frequencyRequirement.SetValue( this, new ChannelRequirement( KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
			s_countOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_lastEdgeTimeOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_frequencyOnSystemRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
		}

		#endregion

		#region CreateNormalizedPort

		/// <summary>
		/// Quantity-based normalized channel, used only by the obsolete constructor.
		/// </summary>
		private void CreateNormalizedPort( SmartProperty<Channel,DigitalPulseInput> channelProperty, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement, string name, Quantity quantity, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new Channel( name, quantity, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		/// <summary>
		/// Unit-string variant, used for the count channel in the obsolete constructor.
		/// </summary>
		private void CreateNormalizedPort( SmartProperty<Channel,DigitalPulseInput> channelProperty, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement, string name, string userUnit, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new Channel( name, userUnit, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		#endregion

		#region CreateSimplePort

		/// <summary>
		/// Same as the normalized path except that the channel is a RawIOChannel.
		/// </summary>
		private void CreateSimplePort( SmartProperty<Channel,DigitalPulseInput> channelProperty, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement, string name, string userUnit, DataType dataType )
		{
			CreatePort( channelProperty, requirement, new RawIOChannel( name, userUnit, AvailableMinimumRate, AvailableMaximumRate, dataType ) );
		}

		/// <summary>
		/// The order is: store the channel, key the requirement by the channel's current name, lock
		/// the channel, then register it. Plain ports pass false to RegisterPort, while the raw
		/// channels in CreateCalibratedPort pass true.
		/// </summary>
		private void CreatePort( SmartProperty<Channel,DigitalPulseInput> channelProperty, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement, Channel channel )
		{
			channelProperty.SetValue( this, channel );
			requirement.GetValue( this ).Key = new ChannelKey( channel.Name );
			channel.Lock();
			RegisterPort( channel, false );
		}

		#endregion

		#region CreateCalibratedPort

		private void CreateCalibratedPort( SmartProperty<Channel,DigitalPulseInput> rawChannelProperty, SmartProperty<Channel,DigitalPulseInput> channelProperty, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement, Func<ChannelKey> getRawKey, string name, Quantity quantity, Unit unit, DataType rawDataType, DataType dataType, double gain, double offset )
		{
            // The raw channel's name comes from one call to the delegate, and the same delegate is
            // then handed to the calibrated channel so that it follows later key changes.
            var rawKey = getRawKey(); 
            var rawChannel = new FixedQuantityRawIOChannel(IOResources.RawUnitName, AvailableMinimumRate, AvailableMaximumRate, rawDataType)
			{
				Name = rawKey.Name,
			};
			rawChannelProperty.SetValue( this, rawChannel );
			rawChannel.Lock();
			RegisterPort( rawChannel, true );

            // The raw channel is registered before the calibrated channel that refers to it
            // through getRawKey. Both calibrated channels receive Unit.None as output unit from
            // the calibrated constructor.
            var channel = new CalibratedChannel(Quantity.NoQuantity, AvailableMinimumRate, AvailableMaximumRate, getRawKey)
			{
				DataType		= dataType,
				FunctionType	= FunctionType.GainOffset,
				Name			= name,
				Quantity		= quantity,
				OutputUnit		= unit,
			};
			//need to assing these separately as the calibration channels quantity updates the gain/offset units
			var function	= channel.Function as GainOffsetFunction;
			// Relies on FunctionType.GainOffset leaving a GainOffsetFunction in Function. If it
			// did not, the as-cast would give null and this assignment would throw.
			function.Gain	= gain;
			function.Offset	= offset;

			// Only the calibrated channel gets a requirement key; the raw channel is registered
			// without one.
			channelProperty.SetValue( this, channel );
			requirement.GetValue( this ).Key = new ChannelKey( channel.Name );
			channel.Lock();
			RegisterPort( channel, false );
		}

		#endregion

		#endregion

		#region Persitence

		/// <summary>
		/// Reads in the same order Serialize writes: first the version int, then the base payload.
		/// A newer version throws IOException before any base data is consumed.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Deserialize( BinaryReader reader )
		{
			//Read the version
			var version			= reader.ReadInt32();

			//Validate the version
			if ( version > s_currentVersion )
				throw new IOException( PersistenceVersionTooNew );

			base.Deserialize( reader );
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Serialize( BinaryWriter writer )
		{
			// Written before the base payload so that Deserialize can check it first.
			writer.Write( s_currentVersion );
			base.Serialize( writer );
		}

		#endregion

		#region Public Properties and Methods

		#region Overrides of SetupElement

		public override string TypeName
		{
			get { return IOResources.DigitalPulseInputTypeName; }
		}

		#endregion

		#region Last Edge Time

		/// <summary>Gets the Last Edge Time channel</summary>
		public Channel			LastEdgeTime
		{
			// Every channel getter reads this instance's value from its static smart property,
			// which one of the constructors filled.
			get { return s_lastEdgeTime.GetValue( this ); }
		}

		/// <summary>Gets the last edge time channel key</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
		public static ChannelKey	LastEdgeTimeKey( InputKey input )
		{
			// These static builders derive key names from an InputKey without needing an instance,
			// using the same InputNames helpers that the constructors and OnPreviewNameChanged
			// use, so their names match the instance's channels. A null input throws
			// ArgumentNullException.
			if ( input == null )
				throw new ArgumentNullException( nameof( input ) );
			return new ChannelKey( InputNames.ConstructLastEdgeTimeName( input.Name ) );
		}

		#endregion

		#region Frequency

		/// <summary>Gets the Frequency channel</summary>
		public Channel			Frequency
		{
			get { return s_frequency.GetValue( this ); }
		}

		/// <summary>Gets the frequency channel key</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
		public static ChannelKey	FrequencyKey( InputKey input )
		{
			if ( input == null )
				throw new ArgumentNullException( nameof( input ) );
			return new ChannelKey( InputNames.ConstructFrequencyName( input.Name ) );
		}

		#endregion

		#region Count

		/// <summary>Gets the count channel</summary>
		public Channel			Count
		{
			get { return s_count.GetValue( this ); }
		}

		/// <summary>Gets the count channel key</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
		public static ChannelKey	CountKey( InputKey input )
		{
			if ( input == null )
				throw new ArgumentNullException( nameof( input ) );
			return new ChannelKey( InputNames.ConstructCountName( input.Name ) );
		}

		#endregion

		#region RawLastEdgeTime

		/// <summary>Gets the raw last edge time channel</summary>
		public Channel			RawLastEdgeTimeValue
		{
			// Only the calibrated constructor stores the raw channels; the obsolete path never
			// sets them.
			get { return s_rawLastEdgeTimeValue.GetValue( this ); }
		}

		/// <summary>Gets the raw last edge time channel key</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
		public static ChannelKey	RawLastEdgeTimeValueKey( InputKey input )
		{
			if ( input == null )
				throw new ArgumentNullException( nameof( input ) );
			return new ChannelKey( InputNames.ConstructRawLastEdgeTimeName( input.Name ) );
		}

		#endregion

		#region RawFrequency

		/// <summary>Gets the raw frequency channel</summary>
		public Channel			RawFrequencyValue
		{
			get { return s_rawFrequencyValue.GetValue( this ); }
		}

		/// <summary>Gets the raw frequency channel key</summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
		public static ChannelKey	RawFrequencyValueKey( InputKey input )
		{
			if ( input == null )
				throw new ArgumentNullException( nameof( input ) );
			return new ChannelKey( InputNames.ConstructRawFrequencyName( input.Name ) );
		}

		#endregion

		#region Minimum and Maximum Measurable Frequency

		/// <summary>
		/// Stored exactly as passed to the private constructor, with no range or ordering check
		/// here.
		/// </summary>
		public double           MaximumMeasurableFrequency { get; private set; }
		public double           MinimumMeasurableFrequency { get; private set; }

		#endregion

		#endregion

		#region Count Event

		/// <summary>Occurs when the count value is changed</summary>
		public event EventHandler<InputValueChangedEventArgs> CountValueChanged;

		/// <summary>Raises the <see cref="CountValueChanged"/> event</summary>
		/// <param name="value">The value that the driver has set on the input port</param>
		protected virtual void OnCountValueChanged( double value )
		{
			// Raised only when there are subscribers. The event args come from SetValue on this
			// event's own helper.
			if ( CountValueChanged != null )
				CountValueChanged( this, m_countValueChangedHelper.SetValue( value ) );
		}

		/// <summary>
		/// Each of the three events has its own readonly helper, so count, last edge time and
		/// frequency build their args separately.
		/// </summary>
		private readonly InputValueChangedEventArgsHelper m_countValueChangedHelper = new InputValueChangedEventArgsHelper();

		#endregion

		#region Last Edge Time Event

		/// <summary>Occurs when the last edge time value is changed</summary>
		public event EventHandler<InputValueChangedEventArgs> LastEdgeTimeValueChanged;

		/// <summary>Raises the <see cref="LastEdgeTimeValueChanged"/> event</summary>
		/// <param name="value">The value that the driver has set on the input port</param>
		protected virtual void OnLastEdgeTimeValueChanged( double value )
		{
			if ( LastEdgeTimeValueChanged != null )
				LastEdgeTimeValueChanged( this, m_lastEdgeTimeValueChangedHelper.SetValue( value ) );
		}

		private readonly InputValueChangedEventArgsHelper m_lastEdgeTimeValueChangedHelper = new InputValueChangedEventArgsHelper();

		#endregion

		#region Frequency Event

		/// <summary>Occurs when the frequency value is changed</summary>
		public event EventHandler<InputValueChangedEventArgs> FrequencyValueChanged;

		/// <summary>Raises the <see cref="FrequencyValueChanged"/> event</summary>
		/// <param name="value">The value that the driver has set on the input port</param>
		protected virtual void OnFrequencyValueChanged( double value )
		{
			if ( FrequencyValueChanged != null )
				FrequencyValueChanged( this, m_frequencyValueChangedHelper.SetValue( value ) );
		}

		private readonly InputValueChangedEventArgsHelper m_frequencyValueChangedHelper = new InputValueChangedEventArgsHelper();

		#endregion

		#region IsRequiredOnSystem

		/// <summary>
		/// True when either the ports themselves are required on the system or the base element
		/// says so.
		/// </summary>
		public override bool IsRequiredOnSystem
		{
			get { return ArePortsRequiredOnSystem || base.IsRequiredOnSystem; }
		}

		/// <summary>Raises the <see cref="IsRequiredOnSystemChanged" /> event</summary>
		/// <param name="e">The <see cref="System.EventArgs" /> that contains the event data</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity" )]
		protected override void OnIsRequiredOnSystemChanged( EventArgs e )
		{
			// The base handler runs first, then the on-system channel keys are recomputed from the
			// current IsRequiredOnSystem.
			base.OnIsRequiredOnSystemChanged( e );
			UpdateOnSystemRequirements();
		}

		private void UpdateOnSystemRequirements()
		{
			// Any call that arrives while an update is in progress returns without doing anything.
			if ( !m_updatingOnSystemRequirements )
			{
				m_updatingOnSystemRequirements = true;

				// Clearing first means the IsRequiredOnSystem check below runs with all three
				// on-system keys null.
				s_countOnSystemRequirement.GetValue( this ).Key			= null;
				s_lastEdgeTimeOnSystemRequirement.GetValue( this ).Key	= null;
				s_frequencyOnSystemRequirement.GetValue( this ).Key		= null;

				ChannelKey countKey			= null;
				ChannelKey lastEdgeTimeKey	= null;
				ChannelKey frequencyKey		= null;

				// When the element is not required, all three keys stay null.
				if ( IsRequiredOnSystem )
				{
					// Count always requires its own channel, while last edge time and frequency
					// pick raw or normalized through the null-normalization flags.
					countKey		= new ChannelKey( Count.Name );
					lastEdgeTimeKey = DetermineRawOrNormalizedChannelRequiredOnBox( RawLastEdgeTimeValue,	LastEdgeTime,	m_lastEdgeTimeUsesNullNormalization );
					frequencyKey	= DetermineRawOrNormalizedChannelRequiredOnBox( RawFrequencyValue,		Frequency,		m_frequencyUsesNullNormalization );
				}

				s_countOnSystemRequirement.GetValue( this ).Key = countKey;
				s_lastEdgeTimeOnSystemRequirement.GetValue( this ).Key = lastEdgeTimeKey;
				s_frequencyOnSystemRequirement.GetValue( this ).Key = frequencyKey;

				m_updatingOnSystemRequirements = false;
			}
		}

		private bool m_updatingOnSystemRequirements;

		#endregion

		#region OnPreviewNameChanged

		/// <summary>Renames any ports based off the element name</summary>
		/// <param name="e">The <see cref="System.EventArgs" /> that contains the event data</param>
		protected override void OnPreviewNameChanged( EventArgs e )
		{
			// The names below are built from Name as it reads after the base handler has run.
			base.OnPreviewNameChanged( e );

			var rawLastEdgeTimeName				    = InputNames.ConstructRawLastEdgeTimeName( Name );
			var rawFrequencyName				    = InputNames.ConstructRawFrequencyName( Name );
			// The raw keys are replaced before any renaming, so that when RenameChannel calls
			// UpdateInputVariable, the calibrated channels' lambdas already return the new raw
			// names.
			m_rawLastEdgeTimeChannelKey             = new ChannelKey( rawLastEdgeTimeName );
			m_rawFrequencyChannelKey                = new ChannelKey( rawFrequencyName );
			// Raw channels pass null because they have no requirement whose key needs updating.
			RenameChannel( RawLastEdgeTimeValue,	rawLastEdgeTimeName,										null );
			RenameChannel( RawFrequencyValue,		rawFrequencyName,											null );
			RenameChannel( Count,					InputNames.ConstructCountName( Name ),						s_countRequirement );
			RenameChannel( LastEdgeTime,			InputNames.ConstructLastEdgeTimeName( Name ),				s_lastEdgeTimeRequirement );
			RenameChannel( Frequency,				InputNames.ConstructFrequencyName( Name ),					s_frequencyRequirement );

			// On-system keys are refreshed only after initialization; during construction the
			// constructors set the keys.
			if ( HasBeenInitialized )
				UpdateOnSystemRequirements();
		}

		private void RenameChannel( Channel channel, string name, SmartProperty<ChannelRequirement,DigitalPulseInput> requirement )
		{
			// Does nothing for a null channel or one that already has the target name, so repeated
			// renames to the same name leave keys untouched.
			if ( channel != null && channel.Name != name )
			{
				channel.RenameInternal( name );
				if ( requirement != null )
					requirement.GetValue( this ).Key = new ChannelKey( channel.Name );
				// Calibrated channels refresh their input variable, which reads the raw key
				// through the stored lambda.
				var calibratedChannel = channel as CalibratedChannel;
				if ( calibratedChannel != null )
					calibratedChannel.UpdateInputVariable();
			}
		}

		#endregion

		#region Private Smart Properties

		#region Exposed Smart Property Declarations

		/// <summary>
		/// Each descriptor is shared by the whole type and holds a separate value for each
		/// instance, read and written with GetValue and SetValue.
		/// </summary>
		private static readonly SmartProperty<Channel,DigitalPulseInput>				s_count;
		private static readonly SmartProperty<Channel,DigitalPulseInput>				s_lastEdgeTime;
		private static readonly SmartProperty<Channel,DigitalPulseInput>				s_frequency;
		private static readonly SmartProperty<Channel,DigitalPulseInput>                s_rawLastEdgeTimeValue;
		private static readonly SmartProperty<Channel,DigitalPulseInput>                s_rawFrequencyValue;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_countRequirement;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_lastEdgeTimeRequirement;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_frequencyRequirement;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_countOnSystemRequirement;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_lastEdgeTimeOnSystemRequirement;
		private static readonly SmartProperty<ChannelRequirement,DigitalPulseInput>		s_frequencyOnSystemRequirement;

		#endregion

		#region Smart Property Creation

		/// <summary>
		/// Builds a getter expression for each channel property by looking up the compiled accessor
		/// name through reflection. If a property were renamed, GetMethod would return null and the
		/// type initializer would throw. Requirement properties are hidden and have no getter
		/// expression.
		/// </summary>
		static DigitalPulseInput()
		{
			var input	= Expression.Parameter( typeof( DigitalPulseInput ), "input" );
			s_count														= CreateProperty( Expression.Lambda<Func<DigitalPulseInput,Channel>>( Expression.Property( input, typeof( DigitalPulseInput ).GetMethod( "get_Count", Type.EmptyTypes ) ), input ), new SmartPropertyData<DigitalPulseInput,Channel>() );
			s_lastEdgeTime												= CreateProperty( Expression.Lambda<Func<DigitalPulseInput,Channel>>( Expression.Property( input, typeof( DigitalPulseInput ).GetMethod( "get_LastEdgeTime", Type.EmptyTypes ) ), input ), new SmartPropertyData<DigitalPulseInput,Channel>() );
			s_frequency													= CreateProperty( Expression.Lambda<Func<DigitalPulseInput,Channel>>( Expression.Property( input, typeof( DigitalPulseInput ).GetMethod( "get_Frequency", Type.EmptyTypes ) ), input ), new SmartPropertyData<DigitalPulseInput,Channel>() );
			s_rawLastEdgeTimeValue										= CreateProperty( Expression.Lambda<Func<DigitalPulseInput,Channel>>( Expression.Property( input, typeof( DigitalPulseInput ).GetMethod( "get_RawLastEdgeTimeValue", Type.EmptyTypes ) ), input ), new SmartPropertyData<DigitalPulseInput,Channel>() );
			s_rawFrequencyValue											= CreateProperty( Expression.Lambda<Func<DigitalPulseInput,Channel>>( Expression.Property( input, typeof( DigitalPulseInput ).GetMethod( "get_RawFrequencyValue", Type.EmptyTypes ) ), input ), new SmartPropertyData<DigitalPulseInput,Channel>() );

			// These three carry the keys the element needs for its own channels, filled in by
			// CreatePort and CreateCalibratedPort.
			s_countRequirement											= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );
			s_lastEdgeTimeRequirement									= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );
			s_frequencyRequirement										= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );

			// These three carry the on-system keys, which only UpdateOnSystemRequirements sets.
			s_countOnSystemRequirement									= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );
			s_lastEdgeTimeOnSystemRequirement							= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );
			s_frequencyOnSystemRequirement								= CreateHiddenProperty<ChannelRequirement,DigitalPulseInput>( new SmartPropertyData<DigitalPulseInput,ChannelRequirement>() );
		}
		#endregion

		#endregion
	}
}

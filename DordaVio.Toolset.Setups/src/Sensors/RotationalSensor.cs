using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// Represents a rotational sensor that can determine the velocity based
    /// on a single linked <see cref="DigitalInput" /> which has been configured
    /// through <see cref="DigitalInputConditioningMode" />.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    public class RotationalSensor : DigitalSensor
    {
        /// <summary>
        /// The current version of persistence.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="RotationalSensor"/> class.
        /// </summary>
        internal RotationalSensor( )
            : this( s_allowedConditioningModes )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RotationalSensor"/> class.
        /// </summary>
        /// <param name="allowedConditioningModes">The conditioning modes allowed by this sensor type.</param>
        protected RotationalSensor( IEnumerable<DigitalInputConditioningMode> allowedConditioningModes )
            : base( allowedConditioningModes )
        {
            s_outputName.SetValue( this, string.Empty );
            s_inputRequirement.SetValue( this, new DigitalPulseInputRequirement( KeyValidation.None, FixedRequirements.RequiredOnSystem ) );
            s_outputRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.RequiredOnSystem ) );
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The binary reader used to populate the element.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // The version is read before the base data, matching the order in Serialize, so the
            // two methods must change together.
            int version = reader.ReadInt32( );

            // Only newer versions are refused; the current version and any lower value are read
            // with the same layout.
            if ( version > s_currentVersion )
                throw new IOException( PersistenceVersionTooNew );

            base.Deserialize( reader );

            // The fields are read in the same order Serialize writes them: pulses per two
            // revolutions, then the output name.
            s_pulsesPerTwoRevolutions.Read( this, reader );
            s_outputName.Read( this, reader );

            // Points the input requirement at whatever input the base data restored, and
            // revalidates the output requirement against it.
            UpdateInputRequirement( );

            // CreateChannel does nothing until the element is initialized, so the output
            // requirement key is also set directly afterwards. That way it matches the loaded name
            // either way.
            CreateChannel( );
            UpdateOutputRequirementKey( OutputName );
        }
        /// <summary>
        /// Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The binary writer used to persist the element.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // The version goes first so Deserialize can reject newer data before it touches the
            // base fields.
            writer.Write( s_currentVersion );

            base.Serialize( writer );

            s_pulsesPerTwoRevolutions.Write( this, writer );
            s_outputName.Write( this, writer );
        }

        /// <summary>
        /// Gets the setup element category.
        /// </summary>
        /// <value>The setup element category.</value>
        public static Guid Category
        {
            get { return IOElement.CategoryFromType( typeof( DigitalPulseInput ) ); }
        }

        /// <summary>
        /// Gets the setup element category.
        /// </summary>
        public override Guid GetCategory( )
        {
            return Category;
        }

        /// <summary>
        /// Gets the name of the URI type.
        /// </summary>
        protected override string GetUriTypeName( )
        {
            return "Rotational Sensor";
        }

        /// <summary>
        /// Called when the input is changed.
        /// </summary>
        protected override void OnInputChanged( EventArgs args )
        {
            base.OnInputChanged( args );
            // The requirement is updated on every input change, even before initialization. Only
            // once initialized is the existing channel told about it and then rebuilt.
            UpdateInputRequirement( );

            if ( HasBeenInitialized )
            {
                var channel = s_outputChannel.GetValue( this );
                if ( channel != null )
                    channel.InputChanged( );
            }

            CreateChannel( );
        }

        /// <summary>
        /// Updates the input requirement.
        /// </summary>
        private void UpdateInputRequirement( )
        {
            // The requirement always follows the current input, and may be null when no input is
            // linked.
            InputRequirement.Key = Input;
            s_outputRequirement.Revalidate( this );
        }

        /// <summary>
        /// Gets an enumeration of output <see cref="ChannelKey">channel keys</see>.
        /// </summary>
        public override IEnumerable<ChannelKey> GetOutputChannelKeys( )
        {
            // An empty or null name yields no keys at all, rather than a key with an empty name.
            var name = s_outputName.GetValue( this );
            if ( !string.IsNullOrEmpty( name ) )
                yield return new ChannelKey( name );
        }

        /// <summary>
        /// Gets or sets the pulses per revolution of the <see cref="RotationalSensor" />.
        /// </summary>
        public double PulsesPerRevolution
        {
            // The count is stored doubled so that half values fit in an integer. A stored 1 reads
            // back as 0.5 pulses per revolution, and a stored 4 as 2.
            get { return s_pulsesPerTwoRevolutions.GetValue( this ) / 2.0; }
            set
            {
                if ( LockedByParent )
                    throw new NotEditableException( );

                // The cast truncates toward zero: 1.5 stores 3, but 1.3 stores 2 and reads back as
                // 1.
                s_pulsesPerTwoRevolutions.SetValue( this, (int)( value * 2.0 ) );
            }
        }

        private static readonly SmartProperty<int, RotationalSensor> s_pulsesPerTwoRevolutions = CreateProperty<int, RotationalSensor>( sensor => (int)sensor.PulsesPerRevolution, new PersistedIntegerData<RotationalSensor>( ( sensor, pulses ) => sensor.OnPulsesPerRevolutionChanged( EventArgs.Empty ) ) );
        /// <summary>
        /// Occurs when <see cref="PulsesPerRevolution" /> has changed.
        /// </summary>
        public event EventHandler PulsesPerRevolutionChanged;

        /// <summary>
        /// Called when <see cref="PulsesPerRevolution" /> is changed.
        /// </summary>
        /// <param name="e">Event data for the event.</param>
        private void OnPulsesPerRevolutionChanged( EventArgs e )
        {
            // Every change rebuilds the output channel, so the gain always uses the current pulse
            // count.
            CreateChannel( );

            if ( PulsesPerRevolutionChanged != null )
                PulsesPerRevolutionChanged( this, e );
        }

        /// <summary>
        /// Gets or sets the name of the output velocity.
        /// </summary>
        public string OutputName
        {
            get { return s_outputName.GetValue( this ); }
            set
            {
                if ( LockedByParent )
                    throw new NotEditableException( );

                s_outputName.SetValue( this, value );
            }
        }

        private static readonly SmartProperty<string, RotationalSensor> s_outputName = CreateProperty<string, RotationalSensor>( sensor => sensor.OutputName, new PersistedStringData<RotationalSensor>( ( sensor, outputName ) => sensor.OnOutputNameChanged( EventArgs.Empty ) ) );
        /// <summary>
        /// Occurs when the <see cref="OutputName"/> has changed.
        /// </summary>
        public event EventHandler OutputNameChanged;

        /// <summary>
        /// Called when <see cref="OutputName" /> is changed.
        /// </summary>
        /// <param name="e">Event data for the event.</param>
        private void OnOutputNameChanged( EventArgs e )
        {
            // Rebuilding the channel also re-keys the output requirement to the new name.
            CreateChannel( );

            if ( OutputNameChanged != null )
                OutputNameChanged( this, e );
        }

        private static readonly SmartProperty<DigitalPulseInputRequirement, RotationalSensor> s_inputRequirement = CreateHiddenProperty<DigitalPulseInputRequirement, RotationalSensor>( new SmartPropertyData<RotationalSensor, DigitalPulseInputRequirement>( ) );
        private DigitalPulseInputRequirement InputRequirement
        {
            get { return s_inputRequirement.GetValue( this ); }
        }

        private static readonly SmartProperty<ChannelRequirement, RotationalSensor> s_outputRequirement = CreateHiddenProperty<ChannelRequirement, RotationalSensor>( new SmartPropertyData<RotationalSensor, ChannelRequirement> { SupportsLocking = false } );
        /// <summary>
        /// Gets the <see cref="ChannelRequirement"/> through which this instance
        /// obtains its output channel.
        /// </summary>
        private ChannelRequirement OutputRequirement
        {
            get { return s_outputRequirement.GetValue( this ); }
        }

        /// <summary>
        /// Called when the object has been initialized.
        /// </summary>
        protected override void OnInitialized( )
        {
            base.OnInitialized( );
            // Channels are not built before initialization, so this is the first point at which
            // one can exist.
            CreateChannel( );
        }

        private static readonly SmartProperty<SensorChannel, RotationalSensor> s_outputChannel = CreateHiddenProperty<SensorChannel, RotationalSensor>( new SmartPropertyData<RotationalSensor, SensorChannel>( ) );
        /// <summary>
        /// Creates the output channel.
        /// </summary>
        private void CreateChannel( )
        {
            if ( HasBeenInitialized )
            {
                var outputName = s_outputName.GetValue( this );
                SensorChannel channel = null;

                // Without both a name and an input, null is stored below, which clears any
                // previous channel.
                if ( !string.IsNullOrEmpty( outputName ) && Input != null )
                    channel = new SensorChannel( new VariableMathInputData( "frequency", Quantity.Frequency ), ResolveInputVariable )
                    {
                        Name = outputName,
                        DataType = DataType.F64,
                        FunctionType = FunctionType.GainOffset,
                        Quantity = Quantity.AngularVelocity,
                        OutputUnit = Unit.Default
                    };

                if ( channel != null )
                {
                    var gainOffset = channel.Function as GainOffsetFunction;

                    // 12.566... is 4π. Dividing it by pulses per two revolutions gives 2π / pulses
                    // per revolution, which turns pulse frequency in Hz into radians per second.
                    // With 4 stored (2 per revolution), the gain is π, so 10 Hz gives about 31.4
                    // rad/s. A stored 0 gives an infinite gain rather than an exception, and
                    // OnValidate reports it.
                    gainOffset.Gain = 12.566370614359172 / s_pulsesPerTwoRevolutions.GetValue( this );

                    channel.VariableInputs[ 0 ].Unit = Unit.Default;

                    // The channel is locked once gain and units are set, so its settings are fixed
                    // after this point.
                    channel.Lock( );
                }

                // A null channel is stored too, so a stale channel never outlives its name or
                // input.
                s_outputChannel.SetValue( this, channel );

                UpdateOutputRequirementKey( outputName );
            }
        }
        private ChannelKey ResolveInputVariable( )
        {
            // With no input linked, the variable resolves to a null key.
            ChannelKey key = null;
            if ( Input != null )
                key = DigitalPulseInput.FrequencyKey( Input );

            return key;
        }

        private static readonly IEnumerable<DigitalInputConditioningMode> s_allowedConditioningModes = new[]
        {
            DigitalInputConditioningMode.Active,
            DigitalInputConditioningMode.PullDown,
            DigitalInputConditioningMode.Passive,
            DigitalInputConditioningMode.PassiveCrankshaft
        };

        /// <summary>
        /// Callback for when the <see cref="DigitalSensor.InputRates" /> have changed.
        /// </summary>
        /// <param name="minimum">The minimum rate.</param>
        /// <param name="maximum">The maximum rate.</param>
        protected override void OnInputRatesChanged( int minimum, int maximum )
        {
            UpdateOutputRequirementRates( minimum, maximum );
        }

        private void UpdateOutputRequirementKey( string name )
        {
            var requirement = OutputRequirement;
            // An empty name means no output key, consistent with GetOutputChannelKeys.
            requirement.Key = string.IsNullOrEmpty( name ) ? null : new ChannelKey( name );
        }

        private void UpdateOutputRequirementRates( int minimum, int maximum )
        {
            var requirement = OutputRequirement;
            // The check stops identical rates from creating an empty undo step.
            if ( requirement.Maximum != maximum || requirement.Minimum != minimum )
            {
                using ( GetUndoToken( SensorResources.SetRatesUndoToken ) )
                {
                    requirement.Maximum = maximum;
                    requirement.Minimum = minimum;
                }
            }
        }

        /// <summary>
        /// Validates the setup element.
        /// </summary>
        protected override void OnValidate( )
        {
            // Old errors are cleared first, so a value that has since been fixed stops being
            // reported.
            ClearErrorsForProperty( s_outputName );
            ClearErrorsForProperty( s_pulsesPerTwoRevolutions );

            base.OnValidate( );

            int pulsesPerTwoRevolutions = s_pulsesPerTwoRevolutions.GetValue( this );
            // Zero and negative counts are rejected here, before the parity check. This also keeps
            // negative odd values, where % gives -1, out of the next branch.
            if ( pulsesPerTwoRevolutions <= 0 )
                AddErrorForProperty( s_pulsesPerTwoRevolutions, new ValidationResult( this, SensorResources.RotationalSensorMustHaveAtLeastOnePulsePerTwoRevolutions, ValidationSeverity.Error ) );
            else if ( pulsesPerTwoRevolutions != 1 && pulsesPerTwoRevolutions % 2 == 1 )
                AddErrorForProperty( s_pulsesPerTwoRevolutions, new ValidationResult( this, SensorResources.RotationalSensorMustHaveOneOrAnEvenNumberOfPulsesPerTwoRevolutions, ValidationSeverity.Error ) );

            if ( string.IsNullOrEmpty( s_outputName.GetValue( this ) ) )
                AddErrorForProperty( s_outputName, new ValidationResult( this, SensorResources.RotationalSensorMustHaveAnOutputName, ValidationSeverity.Error ) );
        }
    }
}

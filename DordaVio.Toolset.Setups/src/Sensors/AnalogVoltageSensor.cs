/*
 * Models an analog voltage sensor that keeps four requirement objects in step with its input, its
 * sensor channel name and the setup's resources. The requirements are held in static SmartProperty
 * fields. The constructor seeds the requirements and subscribes to input-requirement and
 * channel-name changes. OnInitialized then collects the transitive consumers of the sensor channel
 * and subscribes to setup events. Those events decide whether the on-system input requirement
 * carries the sensor's input key. Only the version, the base state and the main input requirement
 * are persisted; Deserialize rebuilds the output key from the channel name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Properties;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// Represents a sensor that measures an analog voltage.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class AnalogVoltageSensor : AnalogSensor
	{
		/// <summary>
		/// Serialize writes this number first. Deserialize rejects any larger stored value (2
		/// throws IOException) and accepts 1 or lower.
		/// </summary>
		private const int s_currentPersistenceVersion = 1;
		/// <summary>
		/// Channel keys of math-node providers reached from the sensor channel, directly or through
		/// other providers. ResourceKeyComparer makes keys it treats as equal count once.
		/// </summary>
		private readonly HashSet<ChannelKey> m_consumers = new HashSet<ChannelKey>( ResourceKeyComparer<ChannelKey>.Default );
		private static readonly SmartProperty<AnalogInputRequirement, AnalogVoltageSensor> s_inputRequirement;
		private static readonly SmartProperty<AnalogInputRequirement, AnalogVoltageSensor> s_onSystemInputRequirement;
		private static readonly SmartProperty<ChannelRequirement, AnalogVoltageSensor> s_outputRequirement;
		private static readonly SmartProperty<AnalogVoltageInputRequirement, AnalogVoltageSensor> s_voltageInputRequirement;

		internal AnalogVoltageSensor( )
			: base( CreateVariable( ) )
		{
			s_inputRequirement.SetValue(
				this,
				new AnalogInputRequirement( FixedRequirements.None )
					{
						IsExclusive = false
					} );
			s_onSystemInputRequirement.SetValue(
				this,
				new AnalogInputRequirement( FixedRequirements.None )
					{
						IsExclusive = false
					} );
			s_voltageInputRequirement.SetValue(
				this,
				new AnalogVoltageInputRequirement( KeyValidation.None | KeyValidation.None, FixedRequirements.None )
					{
						SensorType = AnalogVoltageSensorType.Standard
					} );
			s_outputRequirement.SetValue(
				this,
				new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			// Must come after the SetValue calls above, because InputRequirement reads the value
			// stored in s_inputRequirement.
			InputRequirement.Changed += InputRequirement_Changed;
			SensorChannel.NameChanged += SensorChannel_NameChanged;
		}

		/// <seealso cref="SetupElement.Deserialize"/>
		protected override void Deserialize( BinaryReader reader )
		{
			if ( reader == null )
				throw new ArgumentNullException( "reader" );
			int version = reader.ReadInt32( );
			if ( version > s_currentPersistenceVersion )
				throw new IOException(
					Properties.Resources.PersistenceVersionTooNew );
			base.Deserialize( reader );
			s_inputRequirement.Read( this, reader );
			// Forced to false after loading, whatever value was stored.
			s_inputRequirement.GetValue( this ).IsRequiredOnSystem = false;
			// The output requirement is not persisted, so its key is rebuilt from the loaded
			// channel name.
			UpdateOutputRequirementKey( SensorChannel.Name );
		}

		/// <seealso cref="SetupElement.Serialize"/>
		protected override void Serialize( BinaryWriter writer )
		{
			if ( writer == null )
				throw new ArgumentNullException( "writer" );
			writer.Write( s_currentPersistenceVersion );
			base.Serialize( writer );
			s_inputRequirement.Write( this, writer );
		}

		/// <summary>
		/// Returns the category of objects supported by this type of sensor.
		/// </summary>
		public static Guid Category
		{
			get
			{
				// Derived from the AnalogVoltageInput type, so the sensor shares its category with
				// that input type.
				return IOElement.CategoryFromType( typeof( AnalogVoltageInput ) );
			}
		}

		/// <summary>
		/// Returns the category of objects supported by this type of sensor.
		/// </summary>
		public override Guid GetCategory( )
		{
			return Category;
		}

		/// <seealso cref="SetupElement.GetUriTypeName"/>
		protected override string GetUriTypeName( )
		{
			return "Analog Voltage Sensor";
		}

		/// <summary>
		/// Returns the input requirement of this sensor.
		/// </summary>
		public AnalogInputRequirement InputRequirement
		{
			get
			{
				return s_inputRequirement.GetValue( this );
			}
		}

		/// <summary>
		/// Returns the voltage input requirement for this sensor.
		/// </summary>
		private AnalogVoltageInputRequirement VoltageInputRequirement
		{
			get
			{
				return s_voltageInputRequirement.GetValue( this );
			}
		}

		/// <summary>
		/// Returns the output requirement of this sensor.
		/// </summary>
		private ChannelRequirement OutputRequirement
		{
			get
			{
				return s_outputRequirement.GetValue( this );
			}
		}

		/// <seealso cref="SetupElement.OnInitialized"/>
		protected override void OnInitialized( )
		{
			base.OnInitialized( );
			// Consumers are gathered before subscribing to setup events, so the handlers below see
			// a filled set.
			ObtainConsumers( );
			Setup.ResourcesChanged += Setup_ResourcesChanged;
			Setup.ResourceConsumersChanged += Setup_ResourceConsumersChanged;
			UpdateInputOnSystemRequirement( );
			// Copies termination once at initialization; after that, InputRequirement_Changed
			// keeps it in step.
			SyncTerminationRequirements( );
		}

		/// <seealso cref="SetupElement.OnUsageChanged"/>
		protected override void OnUsageChanged( EventArgs e )
		{
			base.OnUsageChanged( e );
			// An unused sensor keeps an empty set, so consumer-based checks in the setup handlers
			// match nothing until it is used again.
			if ( InUse )
				ObtainConsumers( );
			else
				m_consumers.Clear( );
		}

		/// <summary>
		/// Called when the value of the Name property of the Sensor channel has changed.
		/// </summary>
		private void SensorChannel_NameChanged( object sender, EventArgs e )
		{
			// The output key is updated at once. Consumer lookup and the on-system key need Setup,
			// so they wait until initialization.
			UpdateOutputRequirementKey( SensorChannel.Name );
			if ( HasBeenInitialized )
			{
				ObtainConsumers( );
				UpdateInputOnSystemRequirement( );
			}
		}

		/// <seealso cref="ConvertedInputSensor.OnInputRatesChanged"/>
		protected override void OnInputRatesChanged( int minimum, int maximum )
		{
			// The input's rate range is applied to the output requirement.
			UpdateOutputRequirementRates( minimum, maximum );
		}

        private void InputRequirement_Changed(object sender, EventArgs e)
        {
            SyncTerminationRequirements();
        }

        /// <summary>
        /// Copies only the termination and termination resistance. The on-system key is set
        /// separately by UpdateInputOnSystemRequirement.
        /// </summary>
        private void SyncTerminationRequirements()
        {
            AnalogInputRequirement srcReq = s_inputRequirement.GetValue(this);
            AnalogInputRequirement targetReq = s_onSystemInputRequirement.GetValue(this);
            targetReq.Termination = srcReq.Termination;
            targetReq.TerminationResistance = srcReq.TerminationResistance;
        }

		/// <summary>
		/// Handles requirement changes.
		/// </summary>
		private void UpdateOutputRequirementKey( string name )
		{
			ChannelRequirement requirement = OutputRequirement;
			// A null or empty name leaves the output requirement without a key.
			requirement.Key = string.IsNullOrEmpty( name ) ? null : new ChannelKey( name );
		}

		/// <summary>
		/// Handles changes to the rates of the input device.
		/// </summary>
		private void UpdateOutputRequirementRates( int minimum, int maximum )
		{
			ChannelRequirement requirement = OutputRequirement;
			// An unchanged pair, such as 10 and 100 again, opens no undo token.
			if ( ( requirement.Maximum != maximum ) || ( requirement.Minimum != minimum ) )
			{
				// Both limits change under one undo token.
				using ( GetUndoToken( SensorResources.SetRatesUndoToken ) )
				{
					requirement.Maximum = maximum;
					requirement.Minimum = minimum;
				}
			}
		}

		/// <seealso cref="Sensor.OnInputChanged"/>
		protected override void OnInputChanged( EventArgs args )
		{
			// The requirements get the new key before the base raises its change.
			UpdateInputRequirement( );
			base.OnInputChanged( args );
			if ( HasBeenInitialized )
				SensorChannel.InputChanged( );
		}

		/// <summary>
		/// Updates the input requirement for this sensor.
		/// </summary>
		private void UpdateInputRequirement( )
		{
			InputKey key = Input;
			InputRequirement.Key = key;
			VoltageInputRequirement.Key = key;
			UpdateInputOnSystemRequirement( );
			// The output requirement is revalidated because the input it depends on has changed.
			s_outputRequirement.Revalidate( this );
		}

		/// <summary>
		/// Updates the client requirement for an and input that is on system, if any.
		/// </summary>
		private void UpdateInputOnSystemRequirement( )
		{
			if ( HasBeenInitialized )
			{
				string name = SensorChannel.Name;
				InputKey key = null;
				if ( !string.IsNullOrEmpty( name ) )
				{
					ChannelKey channelKey = new ChannelKey( name );
					// The sensor's input is required on the system only when its channel is
					// consumed at standard speed by something other than a Sensor. Otherwise, or
					// when the name is empty, the key stays null.
					if ( channelKey.IsConsumedAtStandardSpeedExcludingType<Sensor>( Setup.GetResourceConsumers( channelKey ) ) )
						key = Input;
				}
				s_onSystemInputRequirement.GetValue( this ).Key = key;
			}
		}

		/// <seealso cref="ConvertedInputSensor.ResolveSensorChannelVariable"/>
		protected override ChannelKey ResolveSensorChannelVariable( string variable )
		{
			ChannelKey key = null;
			// Ignores the variable name: the key is the voltage key of the current input, or null
			// when there is no input.
			if ( Input != null )
				key = AnalogVoltageInput.VoltageKey( Input );
			return key;
		}

		/// <summary>
		/// Creates the variable that is used internally by the sensor.
		/// </summary>
		private static VariableMathInputData CreateVariable( )
		{
			// Variable "x" with the quantity electric potential, passed to the base constructor.
			return new VariableMathInputData( "x", Quantity.ElectricPotential );
		}

		/// <summary>
		/// Obtains all consumers of this sensor.
		/// </summary>
		private void ObtainConsumers( )
		{
			// Cleared first so keys found under a previous channel name are dropped.
			m_consumers.Clear( );
			string name = SensorChannel.Name;
			if ( !string.IsNullOrEmpty( name ) )
			{
				ChannelKey key = new ChannelKey( name );
				ObtainChannelConsumers( Setup.GetResourceConsumers( key ) );
			}
		}

		/// <summary>
		/// Recursively obtains channel consumers.
		/// </summary>
		private void ObtainChannelConsumers( IEnumerable<SetupElement> consumers )
		{
			foreach ( SetupElement consumer in consumers )
			{
				// Takes the first IMathNodeProvider from GetAncestors(true). Consumers without one
				// are skipped.
				IMathNodeProvider provider = consumer.GetAncestors( true ).OfType<IMathNodeProvider>( ).FirstOrDefault( );
				if ( provider != null )
				{
					ChannelKey key = new ChannelKey( ( (Resource)provider ).Name );
					// The membership check stops the recursion on cycles: if A consumes B and B
					// consumes A, A is not visited again.
					if ( !m_consumers.Contains( key, ResourceKeyComparer<ChannelKey>.Default ) )
					{
						m_consumers.Add( key );
						ObtainChannelConsumers( Setup.GetResourceConsumers( key ) );
					}
				}
			}
		}

		/// <summary>
		/// Handles changes to channels in the setup.
		/// </summary>
		private void Setup_ResourcesChanged( object sender, ResourcesChangedEventArgs e )
		{
			// One update covers any number of matches, so the loop stops at the first consumer
			// added or removed.
			if ( e.ContainsType<ChannelKey>( ) )
			{
				foreach ( ChannelKey key in m_consumers )
				{
					if ( e.Added.OfType<ChannelKey>( ).Contains( key, ResourceKeyComparer<ChannelKey>.Default ) ||
					     e.Removed.OfType<ChannelKey>( ).Contains( key, ResourceKeyComparer<ChannelKey>.Default ) )
					{
						UpdateInputOnSystemRequirement( );
						break;
					}
				}
			}
		}

		/// <summary>
		/// Handles changes to channel's consumers.
		/// </summary>
		private void Setup_ResourceConsumersChanged( object sender, ResourceConsumersChangedEventArgs e )
		{
			if ( e.ContainsType<ChannelKey>( ) )
			{
				// A change to the sensor's own channel rebuilds the consumer set. A change to a
				// known consumer only re-evaluates the on-system key.
				if ( e.Changed.Name == SensorChannel.Name )
				{
					ObtainConsumers( );
					UpdateInputOnSystemRequirement( );
				}
				else if ( m_consumers.Contains( e.Changed ) )
					UpdateInputOnSystemRequirement( );
			}
		}

		#region Property Declarations
		/// <summary>
		/// Runs before any instance constructor, so the SetValue calls there always find these
		/// properties created.
		/// </summary>
		static AnalogVoltageSensor( )
		{
			// Only the input requirement is created through CreateProperty with a getter; the
			// other three are hidden.
			s_inputRequirement = CreateProperty( sensor => sensor.InputRequirement, new SetupElementData<AnalogVoltageSensor, AnalogInputRequirement>( ) );
			s_onSystemInputRequirement = CreateHiddenProperty( new SmartPropertyData<AnalogVoltageSensor, AnalogInputRequirement>( ) );
			// The output requirement is created with locking support turned off.
			s_outputRequirement = CreateHiddenProperty( new SmartPropertyData<AnalogVoltageSensor, ChannelRequirement>
				{
					SupportsLocking = false
				} );
			s_voltageInputRequirement = CreateHiddenProperty( new SmartPropertyData<AnalogVoltageSensor, AnalogVoltageInputRequirement>( ) );
		}
		#endregion
	}
}

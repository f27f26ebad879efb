using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// A class that represents a digital sensor.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class DigitalSensor : Sensor
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<DigitalInputRequirement, DigitalSensor> s_requirement;
		private static readonly SmartProperty<DigitalInputConditioningMode, DigitalSensor> s_conditioningMode;

		/// <summary>
		/// Initializes a new instance of DigitalSensor class with the specified arguments.
		/// </summary>
		/// <param name="allowedConditioningModes">The conditioning modes allowed for this sensor; the first one is applied initially.</param>
		protected DigitalSensor( IEnumerable<DigitalInputConditioningMode> allowedConditioningModes )
		{
			// An empty collection is rejected as well as null, because First() below needs at
			// least one mode.
			if ( allowedConditioningModes == null || !allowedConditioningModes.Any( ) )
				throw new ArgumentNullException( "allowedConditioningModes" );
			AllowedConditioningModes = allowedConditioningModes;
			s_requirement.SetValue(
				this,
				new DigitalInputRequirement( FixedRequirements.None )
				{
					IsRequiredOnSystem = true,
					IsExclusive = false
				} );
			// The first allowed mode is the default. It is stored without an undo step and without
			// raising ConditioningModeChanged through the setter.
			s_conditioningMode.SetValue( this, allowedConditioningModes.First( ) );
			UpdateConditioningRequirement( );
		}

		/// <summary>
		/// Loads state.
		/// </summary>
		/// <param name="reader">The reader to load the state from.</param>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Deserialize( BinaryReader reader )
		{
			// Reader is not checked for null; a null reader fails at this first read.
			int version = reader.ReadInt32( );
			if ( version > s_currentVersion )
				throw new IOException( SetupElement.PersistenceVersionTooNew );
			base.Deserialize( reader );
			s_conditioningMode.Read( this, reader );
			// The requirement is not persisted here, so after loading both its conditioning mode
			// and its key are rebuilt from the stored mode and the input.
			UpdateConditioningRequirement( );
			UpdateInputRequirement( );
		}

		/// <summary>
		/// Saves state to the specified writer.
		/// </summary>
		/// <param name="writer">The writer to save the state to.</param>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Serialize( BinaryWriter writer )
		{
			writer.Write( s_currentVersion );
			base.Serialize( writer );
			s_conditioningMode.Write( this, writer );
		}

		/// <summary>
		/// Returns the allowed (by this instance) values of the conditioning modes.
		/// </summary>
		public IEnumerable<DigitalInputConditioningMode> AllowedConditioningModes
		{
			get;
			private set;
		}

		/// <summary>
		/// gets or sets the conditioning mode applied to the input signal.
		/// </summary>
		public DigitalInputConditioningMode ConditioningMode
		{
			get { return s_conditioningMode.GetValue( this ); }
			set
			{
				// Edits are refused while the parent holds the lock, even when the value would not
				// change.
				if ( LockedByParent )
					throw new NotEditableException( );
				if ( s_conditioningMode.GetValue( this ) != value )
				{
					using ( GetUndoToken( IOResources.SetConditioningModeUndoToken ) )
					{
						s_conditioningMode.SetValue( this, value );
						// The requirement is updated inside the same undo token, so undoing also
						// restores the requirement's conditioning mode.
						UpdateConditioningRequirement( );
					}
				}
			}
		}

		/// <summary>
		/// Occurs when the value of the ConditioningMode property has changed.
		/// </summary>
		public event EventHandler ConditioningModeChanged;

		/// <summary>
		/// Raises the ConditioningModeChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnConditioningModeChanged( EventArgs e )
		{
			if ( ConditioningModeChanged != null )
				ConditioningModeChanged( this, e );
		}

		/// <seealso cref="Sensor.OnInputChanged"/>
		protected override void OnInputChanged( EventArgs args )
		{
			UpdateInputRequirement( );
			base.OnInputChanged( args );
		}

		/// <summary>
		/// Updates the conditioning requirement for this sensor.
		/// </summary>
		private void UpdateConditioningRequirement( )
		{
			DigitalInputConditioningMode conditioningMode = s_conditioningMode.GetValue( this );
			DigitalInputRequirement inputRequirement = s_requirement.GetValue( this );
			inputRequirement.ConditioningMode = conditioningMode;
		}

		/// <summary>
		/// Updates the input requirement for this sensor.
		/// </summary>
		private void UpdateInputRequirement( )
		{
			s_requirement.GetValue( this ).Key = Input;
		}

		#region Property Declarations
		static DigitalSensor( )
		{
			s_requirement = CreateHiddenProperty( new SmartPropertyData<DigitalSensor, DigitalInputRequirement>( ) );
			Expression<Func<DigitalSensor, DigitalInputConditioningMode>> getter = sensor => sensor.ConditioningMode;
			// Values outside AllowedConditioningModes fail validation. The change callback raises
			// ConditioningModeChanged for every stored change, including undo.
			s_conditioningMode = CreateProperty( getter, new EnumData<DigitalSensor, DigitalInputConditioningMode>( ( sensor, mode ) => sensor.OnConditioningModeChanged( EventArgs.Empty ), new ValueValidation<DigitalInputConditioningMode, DigitalSensor>( new Validators.CollectionMembershipValidator<DigitalInputConditioningMode,DigitalSensor>( sensor => sensor.AllowedConditioningModes, CollectionMembershipKind.CollectionContainsValue, SensorResources.DigitalInputConditioningModeNotValid ) ) ) );
		}
		#endregion
	}
}

/*
 * Describes one axis of a lookup table as five descriptor-backed properties: name, quantity, unit,
 * a list of axis values and an interpolation mode. The static constructor builds the descriptors
 * once, and each carries a callback that raises the matching change event. The validator attached
 * to the values re-runs whenever a single value's contents change. Serialize and Deserialize
 * stream a version number, the base state and then the properties in one fixed order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>Represents an axis in a lookup table.</summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
	public sealed class LookupTableAxis : SetupElement, ILookupTableAxis
	{
		#region Construction and Deconstruction

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline" )]
		static LookupTableAxis()
		{
			// Each lambda passed to a data object receives the affected axis and raises that
			// axis's own change event, so one static descriptor serves every instance.
			s_name = CreateProperty( 
				axis => axis.Name,
				new PersistedStringData<LookupTableAxis>( 
					( axis, value ) => axis.OnNameChanged( EventArgs.Empty ) ) );

			s_quantity = CreateProperty( 
				axis => axis.Quantity,
				new EnumData<LookupTableAxis, Quantity>(
					( axis, value ) => axis.OnQuantityChanged( EventArgs.Empty ) ) );

			// The unit validator is given a delegate that reads the axis's current Quantity, so
			// the unit is checked against whatever quantity the axis has when validation runs.
			s_unit = CreateProperty(
				axis => axis.Unit,
				new EnumData<LookupTableAxis, Unit>(
					( axis, value ) => axis.OnUnitChanged( EventArgs.Empty ),
					new UnitValidation<LookupTableAxis>( axis => axis.Quantity ) ) );

			s_values = CreateProperty(
				axis => axis.Values,
				new PersistedCollectionData<LookupTableAxis, LookupTableAxisValueCollection, VariableQuantityValue>(
					new LookupTableAxisValueValidation() ) );

			s_interpolationMode = CreateProperty(
				lut => lut.InterpolationMode,
				new EnumData<LookupTableAxis, LookupTableInterpolationMode>(
					( lut, value ) => lut.OnInterpolationModeChanged( EventArgs.Empty ) ) );
		}

		/// <summary>
		/// Validates the axis values as a list: their Contents must be strictly monotonic, so both
		/// rising and falling orders pass but any repeated value fails.
		/// </summary>
		private sealed class LookupTableAxisValueValidation : ListValidation<VariableQuantityValue, LookupTableAxis>
		{
			public LookupTableAxisValueValidation()
			{
				AddValidator( new InternalMonotonicValidator<VariableQuantityValue, double, LookupTableAxis>(
					entry => entry.Contents, 
					InternalMonotonicMode.StrictlyMonotonic, 
					FunctionsResources.SitesInLookupTableAxisNotMonotonic ) );

				// Each value gets a ContentsChanged subscription, so editing one entry
				// re-validates the whole axis. The dictionary check stops a value that is added
				// twice from being subscribed twice.
				AddChangeHandler = ( value, axis ) =>
				{
					if( !ChangeHandlers.ContainsKey( value ) )
					{
						EventHandler handler = ( sender, args ) => Revalidate( axis );
						value.ContentsChanged += handler;
						ChangeHandlers.Add( value, handler );
					}
				};

				// The handler stored at subscription time is looked up here, because a freshly
				// created lambda would not be equal to it and could not be unsubscribed.
				RemoveChangeHandler = ( value, axis ) =>
				{
					if( ChangeHandlers.TryGetValue( value, out EventHandler handler ) )
					{
						value.ContentsChanged -= handler;
						ChangeHandlers.Remove( value );
					}
				};
			}
		}

		/// <summary>
		/// Values starts as an empty collection, and SampleAndHold is the default interpolation
		/// mode. The values collection has no public setter, so the instance created here stays in
		/// place unless the descriptor replaces it.
		/// </summary>
		public LookupTableAxis( string name )
		{
			s_name.SetValue( this, name );
			s_quantity.SetValue( this, default( Quantity ) );
			s_unit.SetValue( this, default( Unit ) );
			s_values.SetValue( this, new LookupTableAxisValueCollection() );
			s_interpolationMode.SetValue( this, LookupTableInterpolationMode.SampleAndHold );
		}

		#endregion Construction And Deconstruction

		#region Persistence

		private const int s_currentPersistenceVersion = 1;

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Serialize( BinaryWriter writer )
		{
			// The version is written ahead of the base data so Deserialize can reject a newer
			// format before it reads anything else.
			writer.Write( LookupTableAxis.s_currentPersistenceVersion );
			base.Serialize( writer );

			// The order of these writes must match the reads in Deserialize exactly, because the
			// stream carries no field tags.
			s_name.Write( this, writer );
			s_quantity.Write( this, writer );
			s_unit.Write( this, writer );
			s_values.Write( this, writer );
			s_interpolationMode.Write( this, writer );
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Deserialize( BinaryReader reader )
		{
			int version = reader.ReadInt32();
			// Versions up to 1 are accepted and anything higher throws.
			// LookupTableCollection.Import detects a too-new version by comparing IOException
			// message text, so the message thrown here matters to that check.
			if( version > LookupTableAxis.s_currentPersistenceVersion )
			{
				throw new IOException( PersistenceVersionTooNew );
			}
			base.Deserialize( reader );

			s_name.Read( this, reader );
			s_quantity.Read( this, reader );
			s_unit.Read( this, reader );
			s_values.Read( this, reader );
			s_interpolationMode.Read( this, reader );
		}

		#endregion Persistence

		#region Name

		private static readonly SmartProperty<string, LookupTableAxis> s_name;

		/// <inheritdoc/>
		public string Name
		{
			get { return s_name.GetValue( this ); }
			set 
			{
				// Every setter checks LockedByParent first, so a locked axis throws before any
				// value or event changes.
				if( LockedByParent ) throw new NotEditableException();
				s_name.SetValue( this, value );
			}
		}

		/// <inheritdoc/>
		// ReSharper disable once EventNeverSubscribedTo.Global
		public event EventHandler NameChanged;

		private void OnNameChanged( EventArgs eventArgs )
		{
			// The null-conditional call lets the property change when nobody has subscribed.
			NameChanged?.Invoke( this, eventArgs );
		}

		#endregion Name

		#region Quantity
		
		private static readonly SmartProperty<Quantity, LookupTableAxis> s_quantity;

		public Quantity Quantity
		{
			get { return s_quantity.GetValue( this ); }
			set
			{
				if( LockedByParent ) throw new NotEditableException();
				s_quantity.SetValue( this, value );
			}
		}

		private void OnQuantityChanged( EventArgs eventArgs )
		{
			QuantityChanged?.Invoke( this, eventArgs );
		}

		/// <inheritdoc/>
		// ReSharper disable once EventNeverSubscribedTo.Global
		public event EventHandler QuantityChanged;

		#endregion Quantity

		#region Unit

		private static readonly SmartProperty<Unit, LookupTableAxis> s_unit;
		
		public Unit Unit
		{
			get { return s_unit.GetValue( this ); }
			set
			{
				if( LockedByParent ) throw new NotEditableException();
				s_unit.SetValue( this, value );
			}
		}

		private void OnUnitChanged( EventArgs eventArgs )
		{
			UnitChanged?.Invoke( this, eventArgs );
		}

		/// <inheritdoc/>
		// ReSharper disable once EventNeverSubscribedTo.Global
		public event EventHandler UnitChanged;

		#endregion Unit

		#region Values

		private static readonly SmartProperty<LookupTableAxisValueCollection, LookupTableAxis> s_values;

		public LookupTableAxisValueCollection Values
		{
			get { return s_values.GetValue( this ); }
		}

		#endregion Values

		#region InterpolationMode

		private static readonly SmartProperty<LookupTableInterpolationMode, LookupTableAxis> s_interpolationMode;

		public LookupTableInterpolationMode InterpolationMode
		{
			get { return s_interpolationMode.GetValue( this ); }
			set
			{
				if( LockedByParent ) throw new NotEditableException();
				s_interpolationMode.SetValue( this, value );
			}
		}

		private void OnInterpolationModeChanged( EventArgs e )
		{
			InterpolationModeChanged?.Invoke( this, e );
		}

		/// <inheritdoc/>
		// ReSharper disable once EventNeverSubscribedTo.Global
		public event EventHandler InterpolationModeChanged;

		#endregion InterpolationMode
	}
}

/*
 * Builds a condition that tests one named field of a bit-field channel against one named entry,
 * and turns that test into a math expression tree. The static constructor registers four persisted
 * smart properties: the channel key, the field name, the entry name and the test. It also
 * registers two hidden requirement properties. The setters raise change events through callbacks
 * and keep the requirement objects in step with the chosen channel and field. Serialize and
 * Deserialize handle the persisted properties in a fixed order behind a version number.
 * BuildEvaluationTree resolves the channel, masks and shifts the field down to bit zero, then
 * compares it with the selected entry's value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
	/// <summary>
	/// Defines a <see cref="BitwiseCondition"/> that compares a single field of a <see cref="BitFieldChannel"/>
	/// to a fixed BitField value.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class SimpleBitwiseCondition
	: BitwiseCondition
	{
		#region Persistence

		/// <summary>
		/// Version number that Serialize writes first; Deserialize rejects any stream carrying a
		/// higher number.
		/// </summary>
		private const int s_currentVersion = 1;

		#endregion

		#region Channel

		private static readonly SmartProperty< ChannelKey, SimpleBitwiseCondition > s_channel;
		[SuppressMessage( "Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline" )]
		static SimpleBitwiseCondition()
		{
			// Each block builds a lambda that reads one public property through its getter.
			// CreateProperty pairs that lambda with a data object whose callback runs the matching
			// On...Changed method.
			var conditionParam = Expression.Parameter( typeof( SimpleBitwiseCondition ), "condition" );
			Expression< Func< SimpleBitwiseCondition, ChannelKey > > expression
				= Expression.Lambda< Func< SimpleBitwiseCondition, ChannelKey > >(
					Expression.Property(
						conditionParam,
						typeof( SimpleBitwiseCondition ).GetMethod( "get_Channel" ) ),
					new[] { conditionParam } );
			s_channel = SimpleBitwiseCondition.CreateProperty( expression,
				new ResourceKeyData< SimpleBitwiseCondition, ChannelKey >
				(
					( condition, key ) => condition.OnChannelChanged( EventArgs.Empty )
				) );

			var bitFieldEntryParam = Expression.Parameter( typeof( SimpleBitwiseCondition ), "condition" );
			Expression< Func< SimpleBitwiseCondition, string > > bitFieldEntryExpression
				= Expression.Lambda< Func< SimpleBitwiseCondition, string > >(
					Expression.Property(
						bitFieldEntryParam,
						typeof( SimpleBitwiseCondition ).GetMethod( "get_BitFieldEntry" ) ),
					new[] { bitFieldEntryParam } );
			s_bitFieldEntry = SimpleBitwiseCondition.CreateProperty( bitFieldEntryExpression,
				new PersistedStringData< SimpleBitwiseCondition >
				(
					( condition, bitFieldEntry ) => condition.OnBitFieldEntryChanged( EventArgs.Empty )
				) );

			var bitFieldParam = Expression.Parameter( typeof( SimpleBitwiseCondition ), "condition" );
			Expression< Func< SimpleBitwiseCondition, string > > bitFieldExpression
				= Expression.Lambda< Func< SimpleBitwiseCondition, string > >(
					Expression.Property(
						bitFieldParam,
						typeof( SimpleBitwiseCondition ).GetMethod( "get_BitField" ) ),
					new[] { bitFieldParam } );
			s_bitField = SimpleBitwiseCondition.CreateProperty( bitFieldExpression,
				new PersistedStringData< SimpleBitwiseCondition >
				(
					( condition, bitField ) => condition.OnBitFieldChanged( EventArgs.Empty )
				) );

			var testParam = Expression.Parameter( typeof( SimpleBitwiseCondition ), "condition" );
			Expression< Func< SimpleBitwiseCondition, BitwiseTest > > testExpression
				= Expression.Lambda< Func< SimpleBitwiseCondition, BitwiseTest > >(
					Expression.Property(
						testParam,
						typeof( SimpleBitwiseCondition ).GetMethod( "get_Test" ) ),
					new[] { testParam } );
			s_test = SimpleBitwiseCondition.CreateProperty( testExpression,
				new EnumData< SimpleBitwiseCondition, BitwiseTest >
				(
					( condition, test ) => condition.OnTestChanged( EventArgs.Empty )
				) );

			// The requirement properties are hidden and have no change callback; the instance
			// constructor stores a separate requirement object for each instance.
			s_requirement = SimpleBitwiseCondition.CreateHiddenProperty( new SmartPropertyData< SimpleBitwiseCondition, ChannelRequirement >() );
			s_bitFieldRequirement = SimpleBitwiseCondition.CreateHiddenProperty( new SmartPropertyData< SimpleBitwiseCondition, BitFieldEntryRequirement >() );
			// Errors reported by either requirement are linked to the Channel property.
			s_channel.LinkErrorsFrom( s_requirement );
			s_channel.LinkErrorsFrom( s_bitFieldRequirement );
		}

		/// <summary>
		/// Gets or sets the key of the <see cref="Channel"/> the condition is based on.
		/// </summary>
		public ChannelKey Channel
		{
			get { return s_channel.GetValue( this ); }
			set
			{
				// Unlike the BitFieldEntry and BitField setters, this one opens no undo token,
				// does not turn null into an empty string and writes even when the value is
				// unchanged.
				if( !LockedByParent )
					s_channel.SetValue( this, value );
				else
					throw new NotEditableException();
			}
		}

		/// <summary>
		/// Event raised when the value of the <see cref="Channel"/> property changes.
		/// </summary>
		public event EventHandler ChannelChanged;

		private void OnChannelChanged( EventArgs e )
		{
			if( ChannelChanged != null )
				ChannelChanged( this, e );

			// Both requirement objects take the new key. OnInputsChanged follows because Inputs is
			// derived from Channel.
			UpdateChannelRequirements();
			OnInputsChanged( EventArgs.Empty );
		}

		private void UpdateChannelRequirements()
		{
			var key = Channel;
			s_requirement.GetValue( this ).Key = key;
			s_bitFieldRequirement.GetValue( this ).Key = key;
		}

		#endregion

		#region BitField

		private static readonly SmartProperty< string, SimpleBitwiseCondition > s_bitFieldEntry;

		/// <summary>
		/// Gets or sets the <see cref="BitFieldEntry"/> used to select a <see cref="BitField"/>
		/// to compare to the <see cref="BitField"/>.
		/// </summary>
		public string BitFieldEntry
		{
			get { return s_bitFieldEntry.GetValue( this ); }
			set
			{
				// Null is stored as an empty string, so this setter never writes null.
				if( value == null )
					value = String.Empty;

				if( !LockedByParent )
				{
					// Equal values are skipped, so no undo step is recorded for them; the using
					// block groups the stored value and the requirement update under one undo
					// token.
					if( s_bitFieldEntry.GetValue( this ) != value )
					{
						using( this.GetUndoToken( ChannelResources.SetBitFieldEntryUndoToken ) )
						{
							s_bitFieldEntry.SetValue( this, value );
							UpdateBitFieldRequirement();
						}
					}
				}
				else
					throw new NotEditableException();
			}
		}

		/// <summary>
		/// Event raised when the value of the <see cref="BitFieldEntry"/> property changes.
		/// </summary>
		public event EventHandler BitFieldEntryChanged;

		private void OnBitFieldEntryChanged( EventArgs e )
		{
			if( BitFieldEntryChanged != null )
				BitFieldEntryChanged( this, e );
		}

		private static readonly SmartProperty< string, SimpleBitwiseCondition > s_bitField;

		/// <summary>
		/// Gets or sets the name of the <see cref="BitField"/> that the test will compare to the BitFieldEntry.
		/// </summary>
		public string BitField
		{
			get { return s_bitField.GetValue( this ); }
			set
			{
				if( value == null )
					value = String.Empty;

				if( !LockedByParent )
				{
					if( s_bitField.GetValue( this ) != value )
					{
						// Same pattern as BitFieldEntry: null becomes empty, unchanged values are
						// skipped, and the store and requirement update share one undo token.
						using( this.GetUndoToken( ChannelResources.SetBitFieldUndoToken ) )
						{
							s_bitField.SetValue( this, value );
							UpdateBitFieldRequirement();
						}
					}
				}
				else
					throw new NotEditableException();
			}
		}

		/// <summary>
		/// Event raised when the value of the <see cref="BitField"/> property changes.
		/// </summary>
		public event EventHandler BitFieldChanged;

		private void OnBitFieldChanged( EventArgs e )
		{
			if( BitFieldChanged != null )
				BitFieldChanged( this, e );
		}

		/// <summary>
		/// Copies both names into the existing requirement object; runs after either name is set
		/// and after Deserialize.
		/// </summary>
		private void UpdateBitFieldRequirement()
		{
			var requirement = s_bitFieldRequirement.GetValue( this );
			requirement.BitFieldEntry = BitFieldEntry;
			requirement.BitField = BitField;
		}

		#endregion

		#region Test

		private static readonly SmartProperty< BitwiseTest, SimpleBitwiseCondition > s_test;

		/// <summary>
		/// Gets or sets a value indicating how to test the <see cref="BitField"/>.
		/// </summary>
		public BitwiseTest Test
		{
			get { return s_test.GetValue( this ); }
			set
			{
				if( !LockedByParent )
					s_test.SetValue( this, value );
				else
					throw new NotEditableException();
			}
		}

		/// <summary>
		/// Event raised when the value of the <see cref="Test"/> property changes.
		/// </summary>
		public event EventHandler TestChanged;

		private void OnTestChanged( EventArgs e )
		{
			if( TestChanged != null )
				TestChanged( this, e );
		}

		#endregion

		#region Requirements

		private static readonly SmartProperty< ChannelRequirement, SimpleBitwiseCondition > s_requirement;
		private static readonly SmartProperty< BitFieldEntryRequirement, SimpleBitwiseCondition > s_bitFieldRequirement;

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleBitwiseCondition"/> class.
		/// </summary>
		internal SimpleBitwiseCondition()
		{
			// Each instance gets its own requirement objects. UpdateChannelRequirements and
			// UpdateBitFieldRequirement change these objects in place rather than replacing them.
			s_requirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
			s_bitFieldRequirement.SetValue( this, new BitFieldEntryRequirement( KeyValidation.ErrorWhenNoKey | KeyValidation.ErrorWhenNoKey, FixedRequirements.None ) );
		}

		#endregion

		#region Persistence

		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Deserialize( BinaryReader reader )
		{
			// A stream whose version is newer than s_currentVersion throws IOException before
			// anything else is read.
			int version = reader.ReadInt32();
			if( version > s_currentVersion )
				throw new IOException( SetupElement.PersistenceVersionTooNew );

			base.Deserialize( reader );
			// The read order matches the write order in Serialize, with the field name read before
			// the entry name; changing either order breaks existing streams.
			s_channel.Read( this, reader );
			s_bitField.Read( this, reader );
			s_bitFieldEntry.Read( this, reader );
			s_test.Read( this, reader );

			// The requirement objects are not persisted, so they are refilled from the values just
			// read.
			UpdateChannelRequirements();
			UpdateBitFieldRequirement();
		}

		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
		protected override void Serialize( BinaryWriter writer )
		{
			// The version is written before the base data, which is where Deserialize reads it.
			writer.Write( s_currentVersion );

			base.Serialize( writer );
			s_channel.Write( this, writer );
			s_bitField.Write( this, writer );
			s_bitFieldEntry.Write( this, writer );
			s_test.Write( this, writer );
		}

		#endregion

		#region Equation

		/// <summary>
		/// Gets a read-only collection of each <see cref="ChannelKey"/> that the condition uses as
		/// an input.
		/// </summary>
		protected override IEnumerable< ChannelKey > Inputs
		{
			get
			{
				// Yields nothing when no channel is set, and the single channel key otherwise.
				if( Channel != null )
					yield return Channel;
			}
		}

		[SuppressMessage( "Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "Caller to dispose of returned object" )]
		protected override MathNode BuildEvaluationTree()
		{
			var channel = Setup.ResolveResource( Channel ) as BitFieldChannel;
			// First throws InvalidOperationException when no field of the channel has the stored
			// name.
			var bitField = channel.BitFields.First( item => item.Name == BitField );

			// Isolate the Bitfield by masking with the bitfield's mask and trimming to that mask's lowest
			// bit, then compare the input value to the expected value.
			uint mask = bitField.Bitmask;
			// Counts the trailing zero bits of the mask. For mask 0x0C the loop shifts twice,
			// leaving shiftBits 2 and mask 3; for mask 0x08 it leaves shiftBits 3 and mask 1.
			int shiftBits = 0;
			for( ; ( mask & 1 ) == 0; mask >>= 1 ) shiftBits++;

			MathNode input = new ChannelNode() { Name = channel.Name, DataType = channel.DataType.AsTypeCode() };
			// The channel value is ANDed with the full mask, then shifted right so the field
			// starts at bit zero. A mask whose lowest bit is already set gets no shift node.
			input = new BinaryNode( input, new ConstNode( bitField.Bitmask ), MathOperator.BitwiseAnd );
			if( shiftBits != 0 )
				input = new BinaryNode( input, new ConstNode( shiftBits ), MathOperator.RightShift );

			// A remaining mask of 1 means a one-bit field, whose isolated value is already 0 or 1.
			// It can therefore serve as the result directly or negated.
			if( mask == 1 )
			{ // Bit fields with one bit are clearly on or off.
				var entry = bitField.Entries.First();	// We know there's two entries. One of them is the zero entry, but don't check for that.
				double expected;
				// If the selected name is the first entry's name, expected is that entry's value.
				// Otherwise it is the opposite bit value: a first entry of 0 with another name
				// selected gives expected 1.
				if( BitFieldEntry == entry.Name )
					expected = entry.Value;
				else
					expected = ( entry.Value != 1 ) ? 1 : 0;

				switch( Test )
				{
					// Equals keeps the bit when expected is 1 and negates it when expected is 0;
					// NotEquals does the reverse.
					case BitwiseTest.Equals:
						if( expected != 1 )
							input = new UnaryNode() { Child = input, MathOperator = MathOperator.Not };
						break;
					case BitwiseTest.NotEquals:
						if( expected == 1 )
							input = new UnaryNode() { Child = input, MathOperator = MathOperator.Not };
						break;
					default:
						throw new UnexpectedEnumValueException( "Test", (int) Test, typeof( BitwiseTest ) );
				}
			}
			else if( BitFieldEntry == bitField.DefaultText )
			{
				// Selecting the default text means the field holds none of the listed entry
				// values. Equals therefore requires inequality with every entry, and NotEquals
				// requires equality with any entry.
				MathOperator op, combine;
				switch( Test )
				{
					case BitwiseTest.Equals:
						op = MathOperator.NotEqual;
						combine = MathOperator.And;
						break;
					case BitwiseTest.NotEquals:
						op = MathOperator.Equal;
						combine = MathOperator.Or;
						break;
					default:
						throw new UnexpectedEnumValueException( "Test", (int) Test, typeof( BitwiseTest ) );
				}
				MathNode result = null;
				// Comparisons are chained left to right: entries 0, 1 and 2 under Equals give ((v
				// != 0 And v != 1) And v != 2). Every comparison receives the same input node.
				// With no entries, result stays null and null is returned.
				foreach( var entry in bitField.Entries )
				{
					var thisOne = new BinaryNode( input, new ConstNode( entry.Value ), op );
					result = ( result == null ) ? thisOne : new BinaryNode( result, thisOne, combine );
				}
				input = result;
			}
			else
			{
				MathOperator op;
				switch( Test )
				{
					case BitwiseTest.Equals:
						op = MathOperator.Equal;
						break;
					case BitwiseTest.NotEquals:
						op = MathOperator.NotEqual;
						break;
					default:
						throw new UnexpectedEnumValueException( "Test", (int) Test, typeof( BitwiseTest ) );
				}
				// Any other name must match an entry name exactly, otherwise First throws; the
				// field value is then compared with that entry's value.
				var bitFieldText = bitField.Entries.First( item => item.Name == BitFieldEntry );
				input = new BinaryNode( input, new ConstNode( bitFieldText.Value ), op );
			}

			return input;
		}

		#endregion
	}
}

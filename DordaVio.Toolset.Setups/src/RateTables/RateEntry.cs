using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Validators;
using DordaVio.Toolset.Setups.ViewModels;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// Represents a rate entry inside a rate table, which contains a channel and the rate it should be recorded at
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", error: false )]
    [EditingNode( typeof( ChannelRatesNode ) )]
    [DebuggerDisplay( "{Channel.Name}: {Rate}" )]
    public sealed class RateEntry : SetupElement
    {
        /// <summary>
        /// Written ahead of every entry so that a reader can reject data saved by a newer format;
        /// raising it means the read order in Deserialize must still accept version 1.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Hidden requirement that carries the channel key and preferred rate; it is kept in step
        /// with Channel and Rate by UpdateRequirement and UpdateRateRequirement.
        /// </summary>
        private readonly static SmartProperty<ChannelRequirement, RateEntry> s_requirement =
            CreateHiddenProperty( data: new SmartPropertyData<RateEntry, ChannelRequirement>() );

        private readonly static SmartProperty<ChannelKey, RateEntry> s_channel = CreateProperty(
            expression: entry => entry.Channel,
            data: new ResourceKeyData<RateEntry, ChannelKey>() );

        /// <summary>
        /// Every stored change of the rate, including one made while reading, raises RateChanged
        /// through this callback.
        /// </summary>
        private readonly static SmartProperty<Int32, RateEntry> s_rate = CreateProperty(
            expression: entry => entry.Rate,
            data: new PersistedIntegerData<RateEntry>( ( entry, newRate ) => entry.OnRateChanged( EventArgs.Empty ) ) );

        /// <summary>
        /// Shared by all entries; rate checks against the system maximum are done separately in
        /// OnValidate.
        /// </summary>
        private readonly static RateValidator<RateEntry> s_rateValidator = new RateValidator<RateEntry>( RateValidationAdditionalRates.None );

        [SuppressMessage( "Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline" )]
        static RateEntry()
        {
            // The requirement should cascade its errors upwards to us, since we're the completely-visible owner
            s_channel.LinkErrorsFrom( s_requirement );
        }

        internal RateEntry( Int32 maximumRate )
        {
            // Zero or a negative maximum is rejected, so the later check that the rate does not
            // exceed MaximumRate always has a positive bound.
            if( maximumRate <= 0 ) {
                throw new ArgumentOutOfRangeException( "maximumRate" );
            }

            MaximumRate = maximumRate;

            // Each entry owns its own requirement object, which the two Update methods change in
            // place instead of replacing.
            s_requirement.SetValue(
                this,
                new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) {
                    // Per default we want to make sure that the rate the channel is recorded at is exactly
                    // the same as the target rate for the rate entry
                    PreferredRateConstraintApplies = true,
                    GiveErrorIfFailToMeetPreferredRate = true,
                    IsEssential = false
                }
                );
        }

        /// <summary>
        /// Reads the element from the specified reader
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( System.IO.BinaryReader reader )
        {
            var persistedVersion = reader.ReadInt32();
            // Older or equal versions are read; only a newer version fails, before any field or
            // base data is consumed.
            if( persistedVersion > s_currentVersion ) {
                throw new IOException( PersistenceVersionTooNew );
            }

            // Base data comes first, matching the order in Serialize; the channel and rate must
            // follow in this same order.
            base.Deserialize( reader );

            s_channel.Read( this, reader );
            s_rate.Read( this, reader );

            // Set the correct constraints for keys and rates
            UpdateRequirement();
            // Reading sets the fields directly and skips the property setters, so the requirement
            // has to be refreshed here by hand.
            UpdateRateRequirement();
        }

        /// <summary>
        /// Writes the element to the specified writer
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // The version goes before the base data; Deserialize reads it first, so these two
            // lines must not swap.
            writer.Write( s_currentVersion );
            base.Serialize( writer );

            s_channel.Write( this, writer );
            s_rate.Write( this, writer );
        }

        /// <summary>
        /// Gets the key to the channel that should take part in this rate table
        /// </summary>
        public ChannelKey Channel
        {
            get { return s_channel.GetValue( this ); }
            internal set {

                // The channel can be set only before initialization; once set it fixes where the
                // entry sorts in the collection.
                if( HasBeenInitialized ) {
                    throw new NotEditableException();
                }

                // Goes straight to the property without an undo token, so setting the channel is
                // not recorded for undo.
                s_channel.SetValue( this, value );
                UpdateRequirement();
            }
        }
        private void UpdateRequirement()
        {
            s_requirement.GetValue( this ).Key = Channel;
        }

        /// <summary>
        /// Gets or sets the rate the specified channel should be recorded at, in Hz
        /// </summary>
        public Int32 Rate
        {
            get { return s_rate.GetValue( this ); }
            set {

                // The rate is locked when the parent is locked, not by this entry's own state.
                if( LockedByParent ) {
                    throw new NotEditableException();
                }

                // Setting the same value again creates no undo step and raises no RateChanged.
                if( s_rate.GetValue( this ) == value ) {
                    return; // no business to modify ourselves
                }

                // Storing the rate and updating the requirement share one undo token, so a single
                // undo reverts both.
                using( GetUndoToken( RateTablesResources.SetRateUndoToken ) ) {

                    s_rate.SetValue( this, value );
                    UpdateRateRequirement();
                }

            }
        }
        /// <summary>
        /// Occurs when the rate property changes its value
        /// </summary>
        public event EventHandler RateChanged;
        private void OnRateChanged( EventArgs e )
        {
            // With no subscribers the change is simply not reported.
            if( RateChanged != null ) {
                RateChanged( this, e );
            }
        }
        private void UpdateRateRequirement()
        {
            // We must always match the requirement exactly
            s_requirement.GetValue( this ).PreferredRate = s_rate.GetValue( this );
        }

        /// <summary>
        /// In order to be able to validate the input rate we need the maximum rate for the system in question
        /// The maximum rate should always be equivalent to that of the clock rate the respective
        /// rate table should use.
        /// </summary>
        public Int32 MaximumRate { get; internal set; }

        /// <summary>
        /// Performs validation of this entry
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Remove any previous errors
            ClearErrorsForProperty( s_rate );

            // Validate the rate through the validator
            var error = s_rateValidator.Validate( this, Rate );
            // Validator errors and the maximum-rate error are both added to the rate, so one value
            // can show two errors.
            if( error != null ) {
                AddErrorForProperty( s_rate, error );
            }

            // Ensure that the rate does not exceed the system containing the rate table
            // if this occurs it's an error that the user cannot do anything about here
            if( Rate > MaximumRate ) {
                // The message uses the channel name, so it requires a channel to be set before
                // validation.
                AddErrorForProperty(
                    s_rate,
                    new ValidationResult(
                        this,
                        String.Format( CultureInfo.CurrentCulture, RateTablesResources.RateTableMaxRateExceeded, Channel.Name, MaximumRate ),
                        ValidationSeverity.Error )
                        );
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ShiftLights
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    /// <summary>
    /// This class represents a shift light that can be displayed on an LED-based device.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ShiftLight : Resource
    {
        #region Constants

        /// <summary>
        /// Version written first by Serialize. Deserialize throws IOException for any stored
        /// version above this value, and accepts this one and any lower one.
        /// </summary>
        private const int s_currentVersion = 1;
        /// <summary>
        /// A new instance starts with 6 LEDs, so a fresh shift light builds a six-field pattern
        /// channel once it is initialized.
        /// </summary>
        private const int s_defaultNumberOfShiftLights = 6;
        /// <summary>
        /// One bit per LED in a uint bitmask allows at most 32 LEDs, from bit 0 (0x1) to bit 31
        /// (0x80000000).
        /// </summary>
        private const uint s_maxShiftLights = 32;
        #endregion

        #region Events

        /// <summary>
        /// Occurs when the <see cref="Name"/> property has been changed
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Occurs when the <see cref="Description"/> property has been changed.
        /// </summary>
        public event EventHandler DescriptionChanged;
        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLight"/> class.
        /// </summary>
        /// <param name="preferredChannelRate">The preferred channel rate.</param>
        public ShiftLight( int preferredChannelRate ) : base( string.Empty )
        {
            m_preferredChannelRate = preferredChannelRate;

            // The requirement starts with no key. CreatePatternChannel and OnNameChanged set it
            // once the element is initialized.
            s_patternChannelRequirement.SetValue( this, new ChannelRequirement( KeyValidation.None, FixedRequirements.None ) );
            s_numberOfShiftLightsDefined.SetValue( this, s_defaultNumberOfShiftLights );
        }

        /// <summary>
        /// Deserialize the object from the specified reader
        /// </summary>
        /// <param name="reader">The reader to use to deserialize.</param>
        /// <exception cref="IOException">Thrown if the underlying data does not match the expected format or version.</exception>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // The version check must come before base.Deserialize so that newer data is rejected
            // before anything is read into this instance.
            int version = reader.ReadInt32( );
            if ( version > s_currentVersion )
                throw new IOException( PersistenceVersionTooNew );

            // The read order must match Serialize exactly: version, base data, LED count,
            // description.
            base.Deserialize( reader );

            s_numberOfShiftLightsDefined.Read( this, reader );
            s_description.Read( this, reader );

            // This does nothing until the element is initialized; OnInitialized then builds the
            // channel from the loaded name and count.
            CreatePatternChannel( );
        }

        /// <summary>
        /// Upgrades from legacy shift lights.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected void UpgradeFromLegacyShiftLights( BinaryReader reader )
        {
            // Only the base resource data is read here. The LED count keeps the constructor's
            // default of 6 and the description is not read.
            base.Deserialize( reader );
        }

        /// <summary>
        /// Finalizes the upgrade from legacy shift lights.
        /// </summary>
        protected void FinalizeUpgradeFromLegacyShiftLights( )
        {
            // Call this after the legacy data has been read, because the channel is built from the
            // current name and LED count.
            CreatePatternChannel( );
        }

        /// <summary>
        /// Serializes the object into the specified writer.
        /// </summary>
        /// <param name="writer">The writer to use to serialize.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // The write order must match Deserialize: version, base data, LED count, description.
            writer.Write( s_currentVersion );
            base.Serialize( writer );

            s_numberOfShiftLightsDefined.Write( this, writer );
            s_description.Write( this, writer );
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        /// <value>The name of the resource.</value>
        /// <exception cref="ArgumentException">Thrown if the specified name is null or empty.</exception>
        /// <exception cref="NotEditableException">Thrown when the <see cref="Resource.IsEditable"/> is false.</exception>
        public new string Name
        {
            get { return base.Name; }
            set
            {
                if ( !IsEditable )
                    throw new NotEditableException( );

                // The rename and the channel rebuild happen under the same undo token. The rebuilt
                // channel and its key take the new name.
                using ( GetUndoToken( ShiftLightsResources.RenameShiftLightUndoToken ) )
                {
                    base.Name = value;
                    CreatePatternChannel( );
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="Resource.NameChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> instance that contains the event data.</param>
        protected override void OnNameChanged( EventArgs e )
        {
            base.OnNameChanged( e );
            if ( NameChanged != null )
                NameChanged( this, e );

            // Before initialization the key is left alone. An empty name gives a null key, as in
            // CreatePatternChannel.
            if ( HasBeenInitialized )
                s_patternChannelRequirement.GetValue( this ).Key = string.IsNullOrEmpty( Name ) ? null : new ChannelKey( Name );
        }

        /// <summary>
        /// Gets or sets the description of this resource.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get { return s_description.GetValue( this ); }
            set
            {
                if( !IsEditable )
                    throw new NotEditableException( );

                // Null is stored as an empty string, so Description never returns null after a
                // set.
                if ( value == null )
                    value = string.Empty;

                s_description.SetValue( this, value );
            }
        }

        /// <summary>
        /// Raises the <see cref="DescriptionChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> instance that contains the event data.</param>
        protected virtual void OnDescriptionChanged( EventArgs e )
        {
            if ( DescriptionChanged != null )
                DescriptionChanged( this, e );
        }

        /// <summary>
        /// Gets a value indicating whether the resource is protected.
        /// </summary>
        /// <value><c>true</c> if this instance is protected; otherwise, <c>false</c>.</value>
        public sealed override bool IsProtected
        {
            // Sealed and always false, so no derived shift light can be protected.
            get { return false; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Callback triggered after the element has been initialized. This method allows derived classes or mix-ins to perform additional
        /// initialization steps that require a full parental chain.
        /// </summary>
        protected override void OnInitialized( )
        {
            base.OnInitialized( );

            // This is the first point at which the pattern channel is actually built; earlier
            // calls return early.
            CreatePatternChannel( );
        }

        /// <summary>
        /// Gets a string that uniquely identifies the resource type (<i>e.g.</i>, "Drag Racing Prestart Tree").
        /// </summary>
        /// <value>The name of the type.</value>
        public override string TypeName
        {
            get { return ShiftLightsResources.ShiftLightResourceTypeName; }
        }

        /// <summary>
        /// Creates the resource key for this resource.
        /// </summary>
        /// <returns>A new resource key instance representing this instance.</returns>
        protected override ResourceKey CreateResourceKey( )
        {
            // The key type must agree with ResourceKeyType.
            return new ShiftLightKey( Name );
        }

        /// <summary>
        /// Gets the type of resource key for this resource type.
        /// </summary>
        protected override Type ResourceKeyType
        {
            get { return typeof( ShiftLightKey ); }
        }

        private void CreatePatternChannel( )
        {
            // Before initialization no channel is built and the requirement key is left unchanged.
            if ( !HasBeenInitialized )
                return;

            var name = Name;
            BitFieldChannel channel = null;
            ChannelKey channelKey  = null;

            // With a null or empty name, both the stored channel and the requirement key are set
            // to null below.
            if ( !string.IsNullOrEmpty( name ) )
            {
                var fields = new List< BitField >( );
                // A count of zero or less gives a channel with no fields. Counts above
                // MaxShiftLights are not blocked here; only OnValidate reports them.
                for ( var n = 0; n < NumberOfShiftLightsDefined; ++n )
                {
                    var fieldName = string.Format( CultureInfo.CurrentCulture, ShiftLightsResources.LedName, n + 1 );
                    // Field n uses bit n. For example, LED 1 is 0x1, LED 3 is 0x4 and LED 6 is
                    // 0x20.
                    var bitField = new BitField
                    {
                        Name = fieldName,
                        AbbreviatedName = fieldName,
                        Bitmask = (uint) ( 1 << n )
                    };

                    // Each LED reads Off when its bit is 0 and On when the value equals its own
                    // bitmask. For LED 3 that value is 0x4.
                    bitField.Entries.Add( ShiftLightsResources.LedOffBitFieldCaption, 0, BitFieldColors.Off );
                    bitField.Entries.Add( ShiftLightsResources.LedOnBitFieldCaption, bitField.Bitmask, BitFieldColors.On );

                    fields.Add( bitField );
                }

                channelKey = new ChannelKey( name );
                // The channel name and the channel key both come from the resource name, so a
                // rename has to rebuild both.
                channel = new BitFieldChannel( name, m_preferredChannelRate, fields );

                // The channel is locked only after all fields have been added.
                channel.Lock( );
            }

            // The channel and the requirement key are replaced together, so they always refer to
            // the same name.
            s_patternChannel.SetValue( this, channel );
            s_patternChannelRequirement.GetValue( this ).Key = channelKey;
        }

        /// <summary>
        /// Gets or sets the number of shift lights defined in this configuration.
        /// </summary>
        /// <value>The number of shift lights defined.</value>
        public int NumberOfShiftLightsDefined
        {
            get { return s_numberOfShiftLightsDefined.GetValue( this ); }
            set
            {
                // Any value is stored, including zero, negative numbers and values above
                // MaxShiftLights. Errors are reported only by OnValidate.
                if ( LockedByParent )
                    throw new NotEditableException( );

                // The count change and the channel rebuild share one undo token. The channel then
                // has one field per LED.
                using ( GetUndoToken( ShiftLightsResources.NumberOfShiftLightsDefinedUndoToken ) )
                {
                    s_numberOfShiftLightsDefined.SetValue( this, value );
                    CreatePatternChannel( );
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="NumberOfShiftLightsDefined"/> has been changed.
        /// </summary>
        public event EventHandler NumberOfShiftLightsDefinedChanged;

        /// <summary>
        /// Called when the number of shift lights defined is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void OnNumberOfShiftLightsDefinedChanged( EventArgs e )
        {
            if( NumberOfShiftLightsDefinedChanged != null )
                NumberOfShiftLightsDefinedChanged( this, e );
        }

        /// <summary>
        /// Gets the maximum number of shift lights a <see cref="ShiftLight"/> instance may contain.
        /// </summary>
        /// <value>The maximum number of shift lights a one instance of <see cref="ShiftLight"/> may contain.</value>
        /// <remarks>
        ///   <para>This member represents the maximum number of LEDs that may be defined by a <see cref="ShiftLight"/> instance.</para>
        /// </remarks>
        public static uint MaxShiftLights
        {
            get { return s_maxShiftLights; }
        }

        /// <summary>
        /// Implements logic to validate this object's data.
        /// </summary>
        protected override void OnValidate( )
        {
            // The count error is cleared on every pass, so correcting the count removes the old
            // error.
            this.ClearErrorsForProperty( s_numberOfShiftLightsDefined );

            base.OnValidate( );

            // The int count and the uint limit are both widened to long for the comparison, so a
            // negative count never triggers this. A count of 33 is an error; 32 is accepted.
            if ( NumberOfShiftLightsDefined > MaxShiftLights )
                AddErrorForProperty( s_numberOfShiftLightsDefined, new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, ShiftLightsResources.ValidationErrorTooManyLedsDefined, MaxShiftLights, NumberOfShiftLightsDefined ), ValidationSeverity.Error ) );
        }
        #endregion

        #region Helpers

        static List< BitField > DetermineBitFields( ShiftLight shiftLight )
        {
            var fields = new List< BitField >( );
            for( var n = 0; n < shiftLight.NumberOfShiftLightsDefined; ++n )
            {
                var fieldName = string.Format( CultureInfo.CurrentCulture, ShiftLightsResources.LedName, n + 1 );
                var bitField = new BitField
                {
                    Name = fieldName,
                    AbbreviatedName = fieldName,
                    Bitmask = (uint)( 1 << n )
                };

                bitField.Entries.Add( ShiftLightsResources.LedOffBitFieldCaption, 0, BitFieldColors.Off );
                bitField.Entries.Add( ShiftLightsResources.LedOnBitFieldCaption, bitField.Bitmask, BitFieldColors.On );

                fields.Add( bitField );
            }

            return fields;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Holds the pattern channel generated for this shift light.
        /// </summary>
        private static readonly SmartProperty< BitFieldChannel, ShiftLight > s_patternChannel = CreateHiddenProperty< BitFieldChannel, ShiftLight >( new SmartPropertyData< ShiftLight, BitFieldChannel >( ) );

        /// <summary>
        /// Holds the requirement for the pattern channel.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, ShiftLight> s_patternChannelRequirement = CreateHiddenProperty< ChannelRequirement, ShiftLight >( new SmartPropertyData< ShiftLight, ChannelRequirement >( ) );

        /// <summary>
        /// Defines the <see cref="NumberOfShiftLightsDefined"/> property
        /// </summary>
        private static readonly SmartProperty<int, ShiftLight> s_numberOfShiftLightsDefined = CreateProperty< int, ShiftLight >( light => light.NumberOfShiftLightsDefined, new PersistedIntegerData< ShiftLight >( ( light, count ) => light.OnNumberOfShiftLightsDefinedChanged( EventArgs.Empty ) ) );

        /// <summary>
        /// Defines the <see cref="Description"/> property
        /// </summary>
        private static readonly SmartProperty< string, ShiftLight > s_description = CreateProperty< string, ShiftLight >( light => light.Description, new PersistedStringData< ShiftLight >( ( light, description ) => light.OnDescriptionChanged( EventArgs.Empty ) ) );

        /// <summary>
        /// Set only in the constructor. It is passed to every pattern channel built for this
        /// instance.
        /// </summary>
        int m_preferredChannelRate;
        #endregion
    }
}

/*
 * Defines an abstract stream packet whose name, length, rate, endianness and comment are held
 * through static SmartProperty descriptors. Each setter first checks IsEditable. Each descriptor's
 * data object calls a static handler on change, which forwards to an overridable instance method
 * that raises the matching event; length and endianness changes also revalidate every content
 * item. Serialize writes a version number and then the fields, and Deserialize reads formats 1 to
 * 3. OnValidate checks length bounds, total content size and rate, and the region helpers find or
 * create multiplexed regions through PacketCalculator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class Packet : PacketContentContainer, IPacket
    {
        /// <summary>
        /// Serialize always writes this number first, and Deserialize rejects any larger number
        /// with an IOException; versions 1 and 2 are still read, with fallbacks.
        /// </summary>
        private const int s_currentVersion = 3;

        /// <summary>
        /// The constructor calls this before any subclass constructor body runs, so an override
        /// must not depend on fields set there; it is also the upper bound checked in OnValidate.
        /// </summary>
        public abstract int MaximumPacketLength { get; }

        [SuppressMessage( "Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors" )]
        protected Packet( IOStreamDirection direction, bool measuresAreInBits )
            : base( direction, measuresAreInBits )
        {
            // A new packet starts at its maximum length, rate 1 and an empty comment rather than
            // null.
            s_length.SetValue( this, MaximumPacketLength );
            s_rate.SetValue( this, 1 );
            // The contents' rate is kept equal to the packet rate here, after loading and in the
            // Rate setter.
            this.Contents.SetRate( 1 );
            s_comment.SetValue( this, string.Empty );
        }

        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            var version = reader.ReadInt32();
            if ( version > s_currentVersion )
            {
                throw new IOException( SetupElement.PersistenceVersionTooNew );
            }

            // Versions 2 and 3 share one layout, and version 3 appends the comment at the end.
            if ( version > 1 )
            {
                base.Deserialize( reader );
                s_name.Read( this, reader );
                s_length.Read( this, reader );
                s_rate.Read( this, reader );
                s_endianness.Read( this, reader );
                if ( version > 2 )
                {
                    s_comment.Read( this, reader );
                }
                else
                {
                    // Version 2 data has no comment, so it is set to empty, matching the setter's
                    // rule that the comment is never null.
                    s_comment.SetValue( this, string.Empty );
                }
            }
            else
            {
                // Version 1 reads the base state in two parts, with the base fields before the
                // packet fields and the contents after endianness, instead of through
                // base.Deserialize.
                DeserializeBase( reader );
                s_name.Read( this, reader );
                s_length.Read( this, reader );
                s_rate.Read( this, reader );
                s_endianness.Read( this, reader );
                DeserializeContents( reader );
                s_comment.SetValue( this, string.Empty );
            }

            // Re-syncs the contents with the loaded rate in every version branch, as the Rate
            // setter does.
            this.Contents.SetRate( this.Rate );
        }

        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // A packet loaded from version 1 or 2 is saved in the version 3 layout, and the write
            // order must match the reads in the version 2 and 3 branch of Deserialize.
            writer.Write( s_currentVersion );
            base.Serialize( writer );
            s_name.Write( this, writer );
            s_length.Write( this, writer );
            s_rate.Write( this, writer );
            s_endianness.Write( this, writer );
            s_comment.Write( this, writer );
        }

        #region IHasName Members

        public string Name
        {
            get
            {
                return s_name.GetValue( this );
            }
            set
            {
                // Like every setter in this class, this throws NotEditableException before any
                // change is made; unlike Comment, a null name is stored as given.
                if ( !this.IsEditable )
                {
                    throw new NotEditableException();
                }

                s_name.SetValue( this, value );
            }
        }

        /// <summary>
        /// Passed to the s_name data object as its change callback; it forwards to the virtual
        /// instance method so that subclasses can react by overriding.
        /// </summary>
        private static void OnNameChanged( Packet packet, string newName )
        {
            packet.OnNameChanged( EventArgs.Empty );
        }

        public event EventHandler NameChanged;
        protected virtual void OnNameChanged( EventArgs e )
        {
            if ( this.NameChanged != null )
            {
                this.NameChanged( this, e );
            }
        }

        #endregion

        #region IHasLength Members

        public int Length
        {
            get
            {
                return s_length.GetValue( this );
            }
            set
            {
                if ( !this.IsEditable )
                {
                    throw new NotEditableException();
                }

                s_length.SetValue( this, value );
            }
        }

        private static void OnLengthChanged( Packet packet, int length )
        {
            packet.OnLengthChanged( EventArgs.Empty );
        }

        public event EventHandler LengthChanged;
        protected virtual void OnLengthChanged( EventArgs e )
        {
            if ( this.LengthChanged != null )
            {
                this.LengthChanged( this, e );
            }

            // Content revalidation is skipped until HasBeenInitialized is true; after that, each
            // content item is revalidated through Setup.
            if ( this.HasBeenInitialized )
            {
                // packet length affects whether the stream is finished-sized or not
                // also affects packet validation
                foreach ( var content in this.Contents )
                {
                    this.Setup.Revalidate( content );
                }
            }
        }

        #endregion

        #region IHasComment Members

        /// <summary>
        /// By default the usable data spans from 0 to DataLength - 1; for example, Length 64 gives
        /// positions 0 to 63. Subclasses may narrow the range by overriding these.
        /// </summary>
        internal virtual int EffectiveStart
        {
            get
            {
                return 0;
            }
        }

        internal virtual int EffectiveEnd
        {
            get
            {
                return this.DataLength - 1;
            }
        }

        public string Comment
        {
            get
            {
                return s_comment.GetValue( this );
            }
            set
            {
                if ( !this.IsEditable )
                {
                    throw new NotEditableException();
                }

                // Null is turned into an empty string, so the comparison below and persistence
                // always see a string.
                if ( value == null )
                {
                    value = string.Empty;
                }

                if ( value != this.Comment )   // don't send comment changed event unless it really changed, as this has undo consequences
                {
                    s_comment.SetValue( this, value );
                }
            }
        }

        private static void OnCommentChanged( Packet packet, string comment )
        {
            packet.OnCommentChanged( EventArgs.Empty );
        }

        public event EventHandler CommentChanged;
        protected virtual void OnCommentChanged( EventArgs e )
        {
            if ( this.CommentChanged != null )
            {
                this.CommentChanged( this, e );
            }
        }

        #endregion

        #region IHasRate Members

        public int Rate
        {
            get
            {
                return s_rate.GetValue( this );
            }
            set
            {
                if ( !this.IsEditable )
                {
                    throw new NotEditableException();
                }

                // Setting the same rate does nothing. Otherwise the packet rate and the contents'
                // rate change together inside one undo token scope.
                if ( s_rate.GetValue( this ) != value )
                {
                    using ( this.GetUndoToken( StreamsResources.SetRateUndoToken ) )
                    {
                        s_rate.SetValue( this, value );
                        this.Contents.SetRate( value );
                    }
                }
            }
        }

        private static void OnRateChanged( Packet packet, int rate )
        {
            packet.OnRateChanged( EventArgs.Empty );
        }

        public event EventHandler RateChanged;
        protected virtual void OnRateChanged( EventArgs e )
        {
            if ( this.RateChanged != null )
            {
                this.RateChanged( this, e );
            }
        }

        #endregion

        #region IHasEndianness Members

        public Endianness Endianness
        {
            get
            {
                return s_endianness.GetValue( this );
            }
            set
            {
                if ( !this.IsEditable )
                {
                    throw new NotEditableException();
                }

                s_endianness.SetValue( this, value );
            }
        }

        private static void OnEndiannessChanged( Packet packet, Endianness endianness )
        {
            packet.OnEndiannessChanged( EventArgs.Empty );
        }

        public event EventHandler EndiannessChanged;
        protected virtual void OnEndiannessChanged( EventArgs e )
        {
            if ( this.EndiannessChanged != null )
            {
                this.EndiannessChanged( this, e );
            }

            // Endianness also affects content validation, so each content item is revalidated once
            // the packet is initialized.
            if ( this.HasBeenInitialized )
            {
                foreach ( var content in this.Contents )
                {
                    this.Setup.Revalidate( content );
                }
            }
        }

        #endregion

        /// <summary>
        /// The default leaves the start position unchanged; overrides may shift it.
        /// </summary>
        internal virtual int DetermineEffectiveStartPosition( int startPosition )
        {
            return startPosition;
        }

        /// <summary>
        /// Defaults to Length. EffectiveEnd and the total-content check in OnValidate use this
        /// value, not Length.
        /// </summary>
        internal virtual int DataLength
        {
            get
            {
                return this.Length;
            }
        }

        // must always return a region of some kind
        internal MultiplexedRegionContent FindOrCreateRegion( int start, int length )
        {
            // If no region intersects or borders the requested span, a new multiplexed region is
            // added, named from the region prefix and the names of the existing multiplexed
            // regions.
            var region = this.FindIntersectingOrNeighboringRegion( start, length );
            if ( region == null )
            {
                var name = NumberedNameGenerator.Generate( StreamsResources.Prefix_MultiplexRegion, this.Contents.OfType<MultiplexedRegionContent>().Select(c => c.Name));
                region = ( MultiplexedRegionContent )Contents.Add( name, PacketContentType.MultiplexedRegion );
            }
            return region;
        }

        // ovveride this to replace the behavior of FindIntersectingOrNeighboringRegion for your packet
        // if you can't find a neighbor return null
        // make sure the subsequent call to UpdateRegionBounds extends the region bounds
        protected virtual MultiplexedRegionContent FindIntersectingOrNeighboringRegion( int contentStart, int contentLength )
        {
            return PacketCalculator.FindIntersectingOrNeighboringRegion(this, contentStart, contentLength);
        }

        internal bool UpdateRegionBounds( MultiplexedRegionContent region, int contentStart, int contentLength )
        {
            var updated = false;
            // Bounds are recalculated only when PacketCalculator reports the span as a neighbor of
            // the region, and the return value tells the caller whether that happened.
            if ( PacketCalculator.IsNeighbor( this, region, contentStart, contentLength ) )
            {
                UpdateRegionBounds( region );
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Overridable so that a packet with its own neighbor search can also recalculate bounds
        /// its own way.
        /// </summary>
        internal virtual void UpdateRegionBounds( MultiplexedRegionContent region )
        {
            PacketCalculator.UpdateRegionBounds(region);
        }

        protected override void OnValidate()
        {
            // Earlier length and rate errors are cleared first, so repeated validation does not
            // pile up duplicates.
            this.ClearErrorsForProperty( s_length );
            this.ClearErrorsForProperty( s_rate );

            base.OnValidate();

            // Only one length error is reported, checked in order: non-positive, then above the
            // maximum, then the subclass hook. For example, with a maximum of 256 and a length of
            // 300, the PacketTooLong message shows 256.
            if ( this.Length <= 0 )
            {
                AddErrorForProperty( s_length, new ValidationResult( this, StreamsResources.PacketLengthMustBeGreaterThanZero, ValidationSeverity.Error ) );
            }
            else if ( this.Length > this.MaximumPacketLength )
            {
                AddErrorForProperty( s_length, new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, StreamsResources.PacketTooLong, this.MaximumPacketLength ), ValidationSeverity.Error ) );
            }
            else
            {
                foreach ( var result in ValidatePacketLength() )
                {
                    AddErrorForProperty( s_length, result );
                }
            }

            {
                // cannot use this.PacketContentContainercontents.StreamLength because it assumes the stream is legal to access, which it is not.
                var totalContentLength = this.Contents.Sum( content => content.Length );
                // For example, contents of 40 and 30 units sum to 70, which exceeds a DataLength
                // of 64 and adds an error on the length property naming 64.
                if ( totalContentLength > this.DataLength )
                {
                    AddErrorForProperty( s_length, new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, StreamsResources.DataLengthIsTooSmall, this.DataLength ), ValidationSeverity.Error ) );
                }
            }

            {
                // The validator allows no extra rates, and a null result means the rate is
                // acceptable.
                var validationResult = s_rateValidator.Validate( this, this.Rate );
                if ( validationResult != null )
                {
                    AddErrorForProperty( s_rate, validationResult );
                }
            }
        }

        /// <summary>
        /// A hook for subclass length rules, called only when the length is between 1 and
        /// MaximumPacketLength; it yields nothing by default.
        /// </summary>
        protected virtual IEnumerable<ValidationResult> ValidatePacketLength()
        {
            return Enumerable.Empty<ValidationResult>();
        }

        /// <summary>
        /// Each descriptor pairs a getter expression that identifies the property with a data
        /// object that stores the value, reads and writes it in the binary format, and calls the
        /// static change handler.
        /// </summary>
        private static readonly SmartProperty<string, Packet> s_name = CreateProperty( ( Packet packet ) => packet.Name, new PersistedStringData<Packet>( OnNameChanged ) );
        private static readonly SmartProperty<int, Packet> s_length = CreateProperty( ( Packet packet ) => packet.Length, new PersistedIntegerData<Packet>( OnLengthChanged ) );
        private static readonly SmartProperty<string, Packet> s_comment = CreateProperty( ( Packet packet ) => packet.Comment, new PersistedStringData<Packet>( OnCommentChanged ) );
        private static readonly SmartProperty<int, Packet> s_rate = CreateProperty( ( Packet packet ) => packet.Rate, new PersistedIntegerData<Packet>( OnRateChanged ) );
        private static readonly SmartProperty<Endianness, Packet> s_endianness = CreateProperty( ( Packet packet ) => packet.Endianness, new EnumData<Packet, Endianness>( OnEndiannessChanged ) );

        private static readonly RateValidator<Packet> s_rateValidator = new RateValidator<Packet>( RateValidationAdditionalRates.None );
    }
}

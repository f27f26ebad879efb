/*
 * Models a CAN input/output stream whose CAN port key, baud rate and packet list are stored as
 * shared smart properties and saved in a versioned binary format. A hidden CanPortRequirement is
 * kept in step with the stream. It takes the port key, the baud rate, a direction (receive for
 * decode, transmit for encode) and the standard and extended message IDs, which are rebuilt from
 * the packets. Packet timeouts are enabled only for decode streams that sit under a StreamsNode
 * once the packet-timeout compiler resource exists. When enabled, the stream timeout is pushed to
 * packets that have no explicit timeout, and the parent node's timeout channels are refreshed.
 * Validation checks that the port resolves, that the baud rate is one the port requirement offers,
 * and that packets have unique names and IDs with at least one present.
 */
using DordaVio.Toolset.Setups.CanPorts;
using DordaVio.Toolset.Setups.Validators;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
namespace DordaVio.Toolset.Setups.Streams
{
    [SuppressMessage( "Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix" )]
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
    public class CanStream : IOStream
    {
        /// <summary>
        /// Written ahead of all other data by Serialize; Deserialize rejects any larger version and
        /// accepts this or an older one.
        /// </summary>
        private const int s_currentVersion = 1;
        /// <summary>
        /// These bounds replace the caller's timeout bounds in ValidateStreamTimeout whenever
        /// packet timeouts are available.
        /// </summary>
        private const int s_minimumPacketTimeout = 0;
        private const int s_maximumPacketTimeout = 10000;
        public event EventHandler CanPortChanged;
        public event EventHandler BaudRateChanged;
        /// <summary>
        /// Each descriptor is shared by all instances, and each instance's value is reached through
        /// GetValue and SetValue with the instance passed in.
        /// </summary>
        private static readonly SmartProperty<CanPortKey, CanStream> s_canPort;
        private static readonly SmartProperty<int, CanStream> s_baudRate;
        /// <summary>
        /// Created once per instance in the constructor; later updates change the fields of that
        /// same object instead of replacing it.
        /// </summary>
        private static readonly SmartProperty<CanPortRequirement, CanStream> s_canPortRequirement;
        private static readonly SmartProperty<CanPacketCollection, CanStream> s_packets;
        private static readonly SmartProperty<CoreFunctionalityRequirement, CanStream> s_canDirectionFunctionalityRequirement;
        /// <summary>
        /// Assigned in OnInitialized and stays null before then, or if the parent is not a
        /// StreamsNode; every timeout-channel refresh is skipped while it is null.
        /// </summary>
        private StreamsNode m_parentStreamsNode;
        /// <summary>
        /// Passes only when BaudRate is a member of AvailableBaudRates, which comes from the port
        /// requirement and so depends on the selected port.
        /// </summary>
        private static readonly CollectionMembershipValidator<int, CanStream> s_baudRateValidator =
            new CollectionMembershipValidator<int, CanStream>(
                stream => stream.AvailableBaudRates,
                CollectionMembershipKind.CollectionContainsValue,
                StreamsResources.InvalidBaudRate );

        private static readonly PropertyChangedEventArgs s_availableBaudRatesPropertyChangedEventArgs =
            new PropertyChangedEventArgs( "AvailableBaudRates" );

        private static readonly PropertyChangedEventArgs s_baudRatePropertyChangedEventArgs =
            new PropertyChangedEventArgs( "BaudRate" );

        static CanStream()
        {
            // Each change of the port key runs OnCanPortChanged, which resyncs the requirement and
            // notifies listeners.
            s_canPort = SetupElement.CreateProperty<CanPortKey, CanStream>(
                stream => stream.CanPort,
                new ResourceKeyData<CanStream, CanPortKey>( ( stream, key ) => stream.OnCanPortChanged( EventArgs.Empty ) ) );

            // This callback only raises BaudRateChanged; the requirement's baud rate is synced
            // separately, by the setter and by Deserialize.
            s_baudRate = SetupElement.CreateProperty<int, CanStream>(
                stream => stream.BaudRate,
                new PersistedIntegerData<CanStream>( ( stream, rate ) => stream.OnBaudRateChanged( EventArgs.Empty ) ) );

            s_canPortRequirement = SetupElement.CreateHiddenProperty<CanPortRequirement, CanStream>(
                new SmartPropertyData<CanStream, CanPortRequirement>() { SupportsLocking = false } );

            // The packet list is validated by CanPacketValidation, declared at the end of this
            // class.
            s_packets = SetupElement.CreateProperty<CanPacketCollection, CanStream>(
                stream => stream.Packets,
                new PersistedCollectionData<CanStream, CanPacketCollection, CanPacket>( new CanPacketValidation() ) );

            s_canDirectionFunctionalityRequirement = SetupElement.CreateHiddenProperty<CoreFunctionalityRequirement, CanStream>(
                new SmartPropertyData<CanStream, CoreFunctionalityRequirement>() );
        }

        public CanStream( IOStreamDirection direction )
            : base( direction )
        {
            // The collection forwards its changes to Packets_CollectionChanged, which rebuilds
            // message IDs and refreshes timeout channels.
            s_packets.SetValue(
                this,
                new CanPacketCollection( Packets_CollectionChanged ) );

            // Copies the baud rate value current at construction; later values reach the
            // requirement only through UpdateBaudRateRequirement. Decode maps to Receive and any
            // other direction to Transmit.
            s_canPortRequirement.SetValue(
                this,
                new CanPortRequirement( KeyValidation.All, FixedRequirements.None )
                    {
                        BaudRate = BaudRate,
                        Directions = ( Direction == IOStreamDirection.Decode )
                                     ? CanPortDataDirections.Receive
                                     : CanPortDataDirections.Transmit
                    }
            );

            // The functionality key follows the direction: decode needs the decode functionality,
            // and any other direction needs the encode one.
            s_canDirectionFunctionalityRequirement.SetValue(
                this,
                new CoreFunctionalityRequirement()
                {
                    Key = new CoreFunctionalityKey( ( Direction == IOStreamDirection.Decode )
                                                    ? CoreFunctionality.CanStreamDecode
                                                    : CoreFunctionality.CanStreamEncode )
                } );
        }

        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // Read before the base data because Serialize writes it first; the remaining reads
            // must follow the same order as the writes.
            int version = reader.ReadInt32();

            if( version > s_currentVersion )
            {
                throw new IOException( PersistenceVersionTooNew );
            }

            base.Deserialize( reader );

            s_canPort.Read( this, reader );
            s_baudRate.Read( this, reader );
            s_packets.Read( this, reader );

            // Reading the value does not go through the BaudRate setter, so the requirement's baud
            // rate is synced here by hand.
            UpdateBaudRateRequirement( s_baudRate.GetValue( this ) );
        }

        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // Order is version, base data, port, baud rate, packets; Deserialize reads in exactly
            // this order.
            writer.Write( s_currentVersion );

            base.Serialize( writer );

            s_canPort.Write( this, writer );
            s_baudRate.Write( this, writer );
            s_packets.Write( this, writer );
        }

        protected override void OnIsEnabledChanged( EventArgs e )
        {
            base.OnIsEnabledChanged( e );

            // Enabling or disabling a stream can change which timeout channels the parent needs,
            // so the parent rebuilds them.
            if( m_parentStreamsNode != null )
            {
                m_parentStreamsNode.UpdateCanTimeoutChannels();
            }
        }

        public override string TypeName
        {
            get
            {
                return StreamsResources.CanStreamTypeName;
            }
        }

        protected override ResourceKey CreateResourceKey()
        {
            return new CanStreamKey( Name );
        }

        protected override Type ResourceKeyType
        {
            get
            {
                return typeof( CanStreamKey );
            }
        }

        public IEnumerable<int> AvailableBaudRates
        {
            get
            {
                // Changes when the port changes, which is why OnCanPortChanged raises
                // PropertyChanged for AvailableBaudRates.
                return CanPortRequirement.AvailableBaudRates;
            }
        }

        public CanPortKey CanPort
        {
            get
            {
                return s_canPort.GetValue( this );
            }
            set
            {
                // Unlike BaudRate, this setter checks LockedByParent instead of IsEditable and
                // opens no undo token here.
                if( LockedByParent )
                {
                    throw new NotEditableException();
                }

                s_canPort.SetValue( this, value );
            }
        }

        private void OnCanPortChanged( EventArgs e )
        {
            // The requirement key is updated first so AvailableBaudRates already reflects the new
            // port when PropertyChanged is raised at the end.
            UpdateCanPortRequirement();

            if( m_parentStreamsNode != null )
            {
                m_parentStreamsNode.UpdateCanTimeoutChannels();
            }

            // The referenced port is revalidated only after initialization and only when the key
            // is non-null and resolves to a CanPort.
            if( HasBeenInitialized && CanPort != null )
            {
                CanPort canPort = Setup.ResolveResource<CanPort>( CanPort );

                if( canPort != null )
                {
                    Setup.Revalidate( canPort );
                }
            }

            EventHandler changed = CanPortChanged;

            if( changed != null )
            {
                changed( this, e );
            }

            OnPropertyChanged( s_availableBaudRatesPropertyChangedEventArgs );
        }

        private CanPortRequirement CanPortRequirement
        {
            get
            {
                return s_canPortRequirement.GetValue( this );
            }
        }

        private void UpdateCanPortRequirement()
        {
            // Changes the existing requirement object in place; no new requirement is stored.
            CanPortRequirement.Key = CanPort;
        }

        public int BaudRate
        {
            get
            {
                return s_baudRate.GetValue( this );
            }
            set
            {
                if( !IsEditable )
                {
                    throw new NotEditableException();
                }

                // Setting an equal value is a no-op, so it records no undo step; otherwise the
                // value and the requirement update share one undo token.
                if( s_baudRate.GetValue( this ) != value )
                {
                    using( GetUndoToken( StreamsResources.SetBaudRateUndoToken ) )
                    {
                        s_baudRate.SetValue( this, value );
                        UpdateBaudRateRequirement( value );
                    }
                }
            }
        }

        private void OnBaudRateChanged( EventArgs e )
        {
            EventHandler changed = BaudRateChanged;

            if( changed != null )
            {
                changed( this, e );
            }
        }

        private void UpdateBaudRateRequirement( int baudRate )
        {
            CanPortRequirement.BaudRate = baudRate;
        }

        [SuppressMessage( "Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods" )]
        public CanPacketCollection Packets
        {
            get
            {
                return s_packets.GetValue( this );
            }
        }

        /// <summary>
        /// Message IDs are rebuilt for every kind of change; timeout channels are refreshed only
        /// when packet timeouts are available and a parent node exists.
        /// </summary>
        internal void Packets_CollectionChanged( NotifyCollectionChangedEventArgs e )
        {
            UpdateMessagesRequirement();

            if( IsCanPacketTimeoutAvailable )
            {
                switch( e.Action )
                {
                    // A refresh is needed only if some added packet has a positive timeout and a
                    // non-empty status channel name; for example, one packet with a 50 ms timeout
                    // but no channel name triggers none.
                    case NotifyCollectionChangedAction.Add:
                        // in case a timeout has been defined, update the timeout channels
                        if( e.NewItems != null &&
                            m_parentStreamsNode != null &&
                                e.NewItems.Cast<CanPacket>().Any( packet => packet.Timeout > TimeSpan.Zero && !string.IsNullOrEmpty( packet.TimeoutStatusChannelName ) ) )
                        {
                            m_parentStreamsNode.UpdateCanTimeoutChannels();
                        }
                        break;
                    // Any removal may drop a packet that owned a timeout channel, so a refresh
                    // follows whenever old items are reported.
                    case NotifyCollectionChangedAction.Remove:
                        if( e.OldItems != null &&
                            m_parentStreamsNode != null )
                        {
                            m_parentStreamsNode.UpdateCanTimeoutChannels();
                        }
                        break;
                    // A replacement refreshes when either side of the change is reported.
                    case NotifyCollectionChangedAction.Replace:
                        if( e.OldItems != null ||
                            e.NewItems != null )
                        {
                            if( m_parentStreamsNode != null )
                            {
                                m_parentStreamsNode.UpdateCanTimeoutChannels();
                            }
                        }
                        break;
                    // Move and Reset do nothing here beyond the ID rebuild done above.
                    case NotifyCollectionChangedAction.Move:
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        break;
                }
            }
        }

        //! indicates whether a can packet timeout sequence is available
        public bool IsCanPacketTimeoutAvailable { get; private set; }

        protected override void OnTimeoutChanged( EventArgs e )
        {
            base.OnTimeoutChanged( e );
            // Pushes the new stream timeout down to packets so their defaults follow the stream.
            ApplyDefaultTimeout();
        }

        private void ApplyDefaultTimeout()
        {
            // Skipped before initialization and during undo or redo.
            if( HasBeenInitialized == true &&
                Setup.IsPerformingUndoOrRedo == false )
            {
                // apply the stream timeout that was specified to all packets that doesn't have explicit timeouts set
                if( IsCanPacketTimeoutAvailable == true )
                {
                    // Packets with an explicit timeout keep it; only packets still on the default
                    // receive the stream's Timeout.
                    foreach( CanPacket packet in Packets.Where( packet => packet.HasExplicitTimeout == false ) )
                    {
                        packet.SetDefaultTimeout( Timeout, false );
                    }

                    if( m_parentStreamsNode != null )
                    {
                        m_parentStreamsNode.UpdateCanTimeoutChannels();
                    }
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            m_parentStreamsNode = Parent as StreamsNode;

            // All three conditions must hold: decode direction, the timeout compiler resource
            // resolves, and the parent is a StreamsNode.
            IsCanPacketTimeoutAvailable = ( Direction == IOStreamDirection.Decode ) &&
                                           Setup.ResolveResource( new CoreFunctionalityKey( CoreFunctionality.CanPacketTimeoutCompiler ) ) != null &&
                                           m_parentStreamsNode != null;

            // Lets a timeout compiler that is added later enable packet timeouts after
            // initialization.
            Setup.ResourcesChanged += new EventHandler<ResourcesChangedEventArgs>( Setup_ResourcesChanged );

            // Applies the stream timeout right away if packet timeouts were found available.
            ApplyDefaultTimeout();
        }

        private void Setup_ResourcesChanged( object sender, ResourcesChangedEventArgs e )
        {
            if( e == null )
            {
                throw new ArgumentNullException( "e" ); 
            }

            // Only additions whose name matches the timeout compiler functionality trigger an
            // update; any other resource change is ignored here.
            if( e.ContainsType<CoreFunctionalityKey>() )
            {
                if( e.Added.Any( key => key.Name.Equals( CoreFunctionality.CanPacketTimeoutCompiler ) ) )
                {
                    // The resource check is dropped here because the matching addition has just
                    // been seen.
                    IsCanPacketTimeoutAvailable = ( Direction == IOStreamDirection.Decode ) &&
                                                       m_parentStreamsNode != null;

                    ApplyDefaultTimeout();
                }
            }
        }

        protected override void OnUsageChanged( EventArgs e )
        {
            base.OnUsageChanged( e );

            // A change of usage rebuilds the message IDs in the port requirement.
            UpdateMessagesRequirement();
        }

        protected override void OnValidate()
        {
            // Errors from an earlier pass are cleared first so that only the results of this pass
            // remain.
            ClearErrorsForProperty( s_canPort );
            ClearErrorsForProperty( s_baudRate );

            base.OnValidate();

            // A non-null key that does not resolve gives a "not defined" error, and a null key
            // gives a "not referenced" error.
            if( CanPort != null )
            {
                if( Setup.ResolveResource( CanPort ) == null )
                {
                    AddErrorForProperty( s_canPort, new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, DordaVio.Toolset.Setups.Properties.Resources.NoResourceDefinedError, ResourceKey.GetTypeDisplayName( typeof( CanPortKey ) ), CanPort.Name ), ValidationSeverity.Error ) );
                }
            }
            else
            {
                AddErrorForProperty( s_canPort, new ValidationResult( this, string.Format( CultureInfo.CurrentCulture, DordaVio.Toolset.Setups.Properties.Resources.NoResourceReferencedError, ResourceKey.GetTypeDisplayName( typeof( CanPortKey ) ) ), ValidationSeverity.Error ) );
            }

            // The validator returns null when the baud rate is one of AvailableBaudRates.
            ValidationResult baudRateResult = s_baudRateValidator.Validate( this, BaudRate );

            if( baudRateResult != null )
            {
                AddErrorForProperty( s_baudRate, baudRateResult );
            }

            // Notifies listeners about BaudRate after its errors may have changed.
            OnPropertyChanged( s_baudRatePropertyChangedEventArgs );
        }

        protected override void ValidateStreamTimeout( int minimumTimeout, int maximumTimeout, bool allowFractionalTimeouts )
        {
            // With packet timeouts available, the caller's bounds are ignored: 0 to 10000 applies
            // and fractional values are allowed.
            if( IsCanPacketTimeoutAvailable )
            {
                base.ValidateStreamTimeout( s_minimumPacketTimeout, s_maximumPacketTimeout, true);
            }
            else
            {
                base.ValidateStreamTimeout( minimumTimeout, maximumTimeout, allowFractionalTimeouts );
            }
        }

        internal void UpdateMessagesRequirement()
        {
            // Runs before initialization or whenever no undo or redo is in progress; after
            // initialization it is skipped during undo or redo.
            if( HasBeenInitialized == false ||
                Setup.IsPerformingUndoOrRedo == false )
            {
                CanPortRequirement requirement = CanPortRequirement;

                // clear all IDs to start over
                requirement.StandardMessageIds.Clear();
                requirement.ExtendedMessageIds.Clear();

                // For example, standard packets with IDs 1 and 2 and an extended packet with ID 3
                // leave standard IDs 1 and 2 and extended ID 3; an unknown packet type throws.
                foreach( CanPacket packet in Packets )
                {
                    switch( packet.PacketType )
                    {
                        case CanPacketType.Standard:
                            requirement.StandardMessageIds.Add( packet.Id );
                            break;
                        case CanPacketType.Extended:
                            requirement.ExtendedMessageIds.Add( packet.Id );
                            break;
                        default:
                            throw new UnexpectedEnumValueException( "PacketType", ( int )packet.PacketType, typeof( CanPacketType ) );
                    }
                }
            }
        }

        protected override IEnumerable<Packet> GetPackets()
        {
            // Exposes the typed packet list to the base class as plain Packet items.
            return Packets.Cast<Packet>();
        }

        [SuppressMessage( "Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations" )]
        public override Guid StreamType
        {
            get
            {
                // The stream type identifier comes from the matching factory; a direction other
                // than Decode or Encode throws.
                switch( Direction )
                {
                    case IOStreamDirection.Decode:
                        return CanDecodeStreamFactory.StreamType;
                    case IOStreamDirection.Encode:
                        return CanEncodeStreamFactory.StreamType;
                    default:
                        throw new UnexpectedEnumValueException( "Direction", ( int )Direction, typeof( IOStreamDirection ) );
                }
            }
        }

        protected override string GetUriTypeName()
        {
            return "CAN Stream";
        }

        /// <summary>
        /// Holds the list rules and keeps each packet revalidated whenever the name or ID that
        /// those rules depend on changes.
        /// </summary>
        private sealed class CanPacketValidation : ListValidation<CanPacket, CanStream>
        {
            public CanPacketValidation()
            {
                base.AddValidator( new AllUniqueValidator<CanPacket, string, CanStream>( packet => packet.Name, StreamsResources.PacketsMustBeUniquelyNamed ) );
                // IDs must be unique across all packets, whether the packet type is Standard or
                // Extended.
                base.AddValidator( new AllUniqueValidator<CanPacket, int, CanStream>( packet => packet.Id, StreamsResources.EachPacketIdCanOnlyHaveOneInterpretation ) );
                // An empty packet list fails validation.
                base.AddValidator( new MinimumItemCountValidator<CanPacket, CanStream>( 1, StreamsResources.StreamMustContainAtLeastOnePacket ) );

                base.AddChangeHandler = ( content, packet ) =>
                {
                    // ChangeHandlers is keyed by item, so adding the same item twice subscribes
                    // only once.
                    if( base.ChangeHandlers.ContainsKey( content ) == false )
                    {
                        // Renaming or changing the ID of one packet can break or restore
                        // uniqueness, so the packet is revalidated.
                        EventHandler handler = ( sender, args ) => base.Revalidate( packet );

                        content.NameChanged += handler;
                        content.IdChanged   += handler;

                        base.ChangeHandlers.Add( content, handler );
                    }
                };

                base.RemoveChangeHandler = ( content, packet ) =>
                {
                    EventHandler handler;

                    // Unsubscribes the exact handler stored for this item so nothing stays
                    // attached after removal.
                    if( base.ChangeHandlers.TryGetValue( content, out handler ) == true )
                    {
                        content.NameChanged -= handler;
                        content.IdChanged   -= handler;

                        base.ChangeHandlers.Remove( content );
                    }
                };
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

#pragma warning disable 0809
namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Bit field Channel
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class BitFieldChannel : Channel, IBitFieldCollectionOwner
    {
        /// <summary>
        /// Current version number
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// True if <see cref="BitField"/> keypoints are fixed.
        /// This implies that a second version of the setup element must not be defined.
        /// </summary>
        private readonly bool m_fixedBitFields;

        /// <summary>
        /// Bit field collection.
        /// </summary>
        private static readonly SmartProperty<BitFieldCollection, BitFieldChannel> s_bitFields;

        /// <summary>
        /// Event handler for NameChanged. Do not fire this event directly. Instead, use OnNameChanged().
        /// </summary>
        private EventHandler m_nameChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="minRate">Minimum sample rate at which this channel will operate.</param>
        /// <param name="maxRate">Maximum sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int minRate, int maxRate, List<BitField> bitFields )
            : this( name, minRate, maxRate, bitFields, DataType.U32, false )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="minRate">Minimum sample rate at which this channel will operate.</param>
        /// <param name="maxRate">Maximum sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="isDiagnostic">True if this channel is diagnostic. False if this channel containts real data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int minRate, int maxRate, List<BitField> bitFields, bool isDiagnostic )
            : this( name, minRate, maxRate, bitFields, DataType.U32, isDiagnostic )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="minRate">Minimum sample rate at which this channel will operate.</param>
        /// <param name="maxRate">Maximum sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="dataType">Type of data handled by this channel.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="dataType"/> is <see cref="DataType.F64"/>. <paramref name="dataType"/> is <see cref="DataType.S8"/>. <paramref name="dataType"/> is <see cref="DataType.S16"/>. <paramref name="dataType"/> is <see cref="DataType.S32"/>. <paramref name="dataType"/> is <see cref="DataType.F32"/>.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int minRate, int maxRate, List<BitField> bitFields, DataType dataType )
            : this( name, minRate, maxRate, bitFields, dataType, false )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="minRate">Minimum sample rate at which this channel will operate.</param>
        /// <param name="maxRate">Maximum sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="dataType">Type of data handled by this channel.</param>
        /// <param name="isDiagnostic">True if this channel is diagnostic. False if this channel containts real data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="dataType"/> is <see cref="DataType.F64"/>. <paramref name="dataType"/> is <see cref="DataType.S8"/>. <paramref name="dataType"/> is <see cref="DataType.S16"/>. <paramref name="dataType"/> is <see cref="DataType.S32"/>. <paramref name="dataType"/> is <see cref="DataType.F32"/>.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel(
            string name, int minRate, int maxRate, List<BitField> bitFields, DataType dataType, bool isDiagnostic )
            : base( name, string.Empty, minRate, maxRate, dataType, isDiagnostic )
        {
            // An empty name is rejected as well as null, both with ArgumentNullException. The base
            // constructor has already received the name by now, because it runs before this body.
            if ( string.IsNullOrEmpty( name ) )
                throw new ArgumentNullException( "name" );

            if ( bitFields == null )
                throw new ArgumentNullException( "bitFields" );

            // Five known types are refused with InvalidEnumArgumentException, and any value not
            // listed falls to default and gets UnexpectedEnumValueException. Only U8, U16 and
            // U32 produce a channel. Placing default before those cases has no effect on
            // which case matches.
            switch ( dataType )
            {
                case DataType.S8:
                case DataType.S16:
                case DataType.F64:
                case DataType.S32:
                case DataType.F32:
                    throw new InvalidEnumArgumentException( "dataType", (int)dataType, typeof( DataType ) );
                default:
                    throw new UnexpectedEnumValueException( "dataType", (int)dataType, typeof( DataType ) );
                // the only allowed data types are the unsigned integers
                case DataType.U8:
                case DataType.U16:
                case DataType.U32:
                    DataType = dataType;
                    // This path always builds a non-math collection (isMath false). Only the
                    // protected constructor lets a derived type choose.
                    var bitFieldCollection = new BitFieldCollection( false );
                    s_bitFields.SetValue( this, bitFieldCollection );
                    bitFieldCollection.Add( bitFields );

                    // Only channels built through this constructor are fixed. A fixed channel
                    // never writes its bit fields to a stream and skips them when reading version
                    // 2. Its fields therefore come from the constructor arguments.
                    m_fixedBitFields = true;
                    break;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="rate">Sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int rate, List<BitField> bitFields )
            : this( name, rate, rate, bitFields, DataType.U32, false )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="rate">Sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="isDiagnostic">True if this channel is diagnostic. False if this channel containts real data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int rate, List<BitField> bitFields, bool isDiagnostic )
            : this( name, rate, rate, bitFields, DataType.U32, isDiagnostic )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="rate">Sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="dataType">Type of data handled by this channel.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="dataType"/> is <see cref="DataType.F64"/>. <paramref name="dataType"/> is <see cref="DataType.S8"/>. <paramref name="dataType"/> is <see cref="DataType.S16"/>. <paramref name="dataType"/> is <see cref="DataType.S32"/>. <paramref name="dataType"/> is <see cref="DataType.F32"/>.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel( string name, int rate, List<BitField> bitFields, DataType dataType )
            : this( name, rate, rate, bitFields, dataType, false )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        /// <param name="name">Channel's name.</param>
        /// <param name="rate">Sample rate at which this channel will operate.</param>
        /// <param name="bitFields">Bit fields that constitute this channel.</param>
        /// <param name="dataType">Type of data handled by this channel.</param>
        /// <param name="isDiagnostic">True if this channel is diagnostic. False if this channel containts real data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null. <paramref name="bitFields"/> is null.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="dataType"/> is <see cref="DataType.F64"/>. <paramref name="dataType"/> is <see cref="DataType.S8"/>. <paramref name="dataType"/> is <see cref="DataType.S16"/>. <paramref name="dataType"/> is <see cref="DataType.S32"/>. <paramref name="dataType"/> is <see cref="DataType.F32"/>.</exception>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public BitFieldChannel(
            string name, int rate, List<BitField> bitFields, DataType dataType, bool isDiagnostic )
            : this( name, rate, rate, bitFields, dataType, isDiagnostic )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitFieldChannel"/> class.
        /// </summary>
        public BitFieldChannel() : this( false )
        {
        }

        /// <summary>
        /// Initializes a new instance of the BitFieldChannel class.
        /// </summary>
        /// <param name="isMath">True if a math channel is desired. False to use a simple collection.</param>
        protected BitFieldChannel( bool isMath ) : base( string.Empty, DataType.U32 )
        {
            // This path leaves m_fixedBitFields false, so the bit fields are written and read
            // along with the rest of the channel.
            s_bitFields.SetValue( this, new BitFieldCollection( isMath ) );
        }

        /// <summary>
        /// Reads the object's value from the specified reader.
        /// </summary>
        /// <param name="reader">Reader to read value from.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
        /// <exception cref="IOException"><paramref name="reader"/> version too new.</exception>
        protected override void Deserialize( BinaryReader reader )
        {
            if ( reader == null )
                throw new ArgumentNullException( "reader" );

            // The version is read before the base data because Serialize writes it first. Both
            // methods must keep the same order: version, base data, then bit fields.
            var version = reader.ReadInt32();
            // A stream with a version above 2 throws here instead of being read with the wrong
            // layout.
            if ( version > s_currentVersion )
                throw new IOException( PersistenceVersionTooNew );

            base.Deserialize( reader );

            // A version 1 stream holds bit fields for every channel, fixed or not. They must
            // always be read so the reader stays positioned for whatever follows.
            if ( version == 1 )
            {
                if ( m_fixedBitFields )
                {
                    // For a fixed channel, the constructor-supplied fields are copied before the
                    // read and added back after it. Loading an old stream therefore keeps them
                    // alongside the stored ones.
                    var copyOfBitFields = new List<BitField>( BitFields );
                    s_bitFields.Read( this, reader );
                    BitFields.Add( copyOfBitFields );
                }
                else
                    s_bitFields.Read( this, reader );
            }
            else
            {
                // Outside version 1, bit fields are in the stream only for non-fixed channels.
                // This check must match the one in Serialize.
                if ( !m_fixedBitFields )
                    s_bitFields.Read( this, reader );
            }
        }

        /// <summary>
        /// Writes the object's value to the specified writer.
        /// </summary>
        /// <param name="writer">Writer to write value to.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
        protected override void Serialize( BinaryWriter writer )
        {
            if ( writer == null )
                throw new ArgumentNullException( "writer" );

            // The version goes first so that Deserialize can pick the layout before reading
            // anything else.
            writer.Write( s_currentVersion );

            base.Serialize( writer );

            // A fixed channel writes nothing here, so Deserialize must skip this part for fixed
            // channels in exactly the same way.
            if ( !m_fixedBitFields )
                s_bitFields.Write( this, writer );
        }

        #region IBitFieldCollectionOwner Members

        /// <summary>
        /// Gets this channel's collection of bit fields.
        /// </summary>
        public BitFieldCollection BitFields    { get { return s_bitFields.GetValue( this ); } }

        #endregion

        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        /// <value>The name of the channel.</value>
        /// <exception cref="NotEditableException">This setup is not editable.</exception>
        public string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                // Renaming a non-editable channel throws. Derived types that manage the name
                // themselves use SetName, which skips this check.
                if ( !IsEditable )
                    throw new NotEditableException();
                base.Name = value;
            }
        }

        /// <summary>
        /// Sets the name without performing any checks to see if it is editable.
        /// </summary>
        /// <param name="name">New name.</param>
        /// <remarks>This method is exposed for setup element types that internally control the name of the bit field channel.</remarks>
        protected void SetName( string name )
        {
            // Unlike the Name setter, this does not check IsEditable.
            base.Name = name;
        }

        /// <summary>
        /// Occurs when the Name property value changes.
        /// </summary>
        public event EventHandler NameChanged
        {
            add
            {
                // The subscription is lock-free. A new delegate list is built from a snapshot and
                // stored only if the field still holds that snapshot.
                EventHandler nameChanged = m_nameChanged;
                EventHandler display;
                do
                {
                    display = nameChanged;
                    var newDisplay = (EventHandler)Delegate.Combine( display, value );
                    // If another thread changed the field in between, CompareExchange returns the
                    // newer value and the loop retries with it. No concurrent subscription is
                    // lost.
                    nameChanged = System.Threading.Interlocked.CompareExchange( ref m_nameChanged, newDisplay, display );
                } while ( nameChanged != display );
            }
            remove
            {
                EventHandler nameChanged = m_nameChanged;
                EventHandler display;
                do
                {
                    display = nameChanged;
                    // Removing a handler that was never added leaves the list unchanged, and the
                    // loop ends after one pass.
                    var newDisplay = (EventHandler) Delegate.Remove(display, value);
                    nameChanged = System.Threading.Interlocked.CompareExchange(ref m_nameChanged, newDisplay, display);
                } while ( nameChanged != display );
            }
        }

        /// <summary>
        /// Raises the NameChanged event.
        /// </summary>
        protected override void OnNameChanged( EventArgs e )
        {
            // Handlers attached to the base class run before those subscribed through this class's
            // NameChanged.
            base.OnNameChanged( e );
            // make a copy of the delegate to ensure tread safe
            var handler = m_nameChanged;
            // The field is read only once, so the null check and the call see the same value. A
            // handler removed on another thread after that read may still be called once.
            if ( handler != null )
                handler( this, e );
        }

        /// <summary>
        /// Initializes all the static properties and lists in this class.
        /// </summary>
        static BitFieldChannel()
        {
            // The property is found by its getter name, get_BitFields. If BitFields is renamed,
            // GetMethod returns null and type initialization fails, and every constructor fails
            // with it.
            var channel = System.Linq.Expressions.Expression.Parameter(typeof(BitFieldChannel), "channel");
            // Every constructor uses s_bitFields. The runtime sets it here before any instance is
            // built.
            s_bitFields = CreateProperty(
                System.Linq.Expressions.Expression.Lambda<Func<BitFieldChannel, BitFieldCollection>>(
                    System.Linq.Expressions.Expression.Property(
                        channel,
                        typeof(BitFieldChannel).GetMethod("get_BitFields")
                    ),
                    channel
                ),
                new PersistedCollectionData<BitFieldChannel, BitFieldCollection, BitField>( new BitFieldsValidation<BitFieldChannel>() )
                );
        }
    }
}
#pragma warning restore 0809

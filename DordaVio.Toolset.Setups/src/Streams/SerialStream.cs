/*
 * Holds the settings of a serial I/O stream: the port mapping, the line settings (baud rate,
 * interface, parity, stop bits, data bits), the sync word value and type, the ID data type and the
 * packet list. Each value lives in a static SmartProperty descriptor shared by all instances and
 * read or written per instance with GetValue(this) and SetValue(this, ...). The line settings and
 * port key are copied into a hidden SerialPortRequirement, either by the setters or by the
 * SerialPort change callback. Serialize writes a version number, the base data and then the fields
 * in a fixed order, and Deserialize reads them back in that order before rebuilding the
 * requirement. OnValidate and the nested packet validation check the sync data range and the
 * packet count and uniqueness.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.SerialPorts;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SerialStream : IOStream
    {
        /// <summary>
        /// Persistence format version, written first by Serialize. Deserialize accepts any stored
        /// version up to this value and throws IOException for a higher one, so a stream saved by a
        /// newer format is refused rather than misread.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Static descriptors shared by every SerialStream; the per-instance values are reached
        /// only through GetValue(this) and SetValue(this, ...).
        /// </summary>
        private static readonly SmartProperty<SerialPortKey, SerialStream> s_serialPort;
        private static readonly SmartProperty<int, SerialStream> s_baudRate;
        private static readonly SmartProperty<SerialPortInterface, SerialStream> s_interface;
        private static readonly SmartProperty<SerialPortParity, SerialStream> s_parity;
        private static readonly SmartProperty<SerialPortStopPeriodDuration, SerialStream> s_stopBits;
        private static readonly SmartProperty<SerialPortDataBitCount, SerialStream> s_dataBits;
        /// <summary>
        /// Hidden property holding the serial port requirement that mirrors the port key and the
        /// line settings; it is kept in step by the Update...Requirement methods below.
        /// </summary>
        private static readonly SmartProperty<SerialPortRequirement, SerialStream> s_serialPortRequirement;
        private static readonly SmartProperty<DataType, SerialStream> s_syncDataType;
        private static readonly SmartProperty<double, SerialStream> s_syncData;
        private static readonly SmartProperty<DataType, SerialStream> s_idDataType;
        private static readonly SmartProperty<SerialPacketCollection, SerialStream> s_packets;
        /// <summary>
        /// Hidden property set once in the constructor from Direction; nothing shown in this class
        /// changes it afterwards.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, SerialStream> s_serialFunctionalityRequirement;

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static SerialStream()
        {
            // Each visible property pairs a getter expression with a data object whose lambda
            // raises the matching ...Changed event; for SerialPort the lambda also goes through
            // OnSerialPortChanged, which refreshes the requirement key.
            s_serialPort = CreateProperty(stream => stream.SerialPort,
                                          new ResourceKeyData<SerialStream, SerialPortKey>(
                                              (stream, serialPort) => stream.OnSerialPortChanged(EventArgs.Empty)));
            s_baudRate = CreateProperty(stream => stream.BaudRate,
                                        new PersistedIntegerData<SerialStream>(
                                            (stream, baudRate) => stream.OnBaudRateChanged(EventArgs.Empty)));
            s_interface = CreateProperty(stream => stream.Interface,
                                         new EnumData<SerialStream, SerialPortInterface>(
                                             (stream, newInterface) => stream.OnInterfaceChanged(EventArgs.Empty)));
            s_parity = CreateProperty(stream => stream.Parity,
                                      new EnumData<SerialStream, SerialPortParity>(
                                          (stream, parity) => stream.OnParityChanged(EventArgs.Empty)));
            s_stopBits = CreateProperty(stream => stream.StopBits,
                                        new EnumData<SerialStream, SerialPortStopPeriodDuration>(
                                            (stream, stopBits) => stream.OnStopBitsChanged(EventArgs.Empty)));
            s_dataBits = CreateProperty(stream => stream.DataBits,
                                        new EnumData<SerialStream, SerialPortDataBitCount>(
                                            (stream, dataBits) => stream.OnDataBitsChanged(EventArgs.Empty)));
            // Hidden properties are created without a getter expression and without a change
            // lambda, so they raise no event of their own.
            s_serialPortRequirement = CreateHiddenProperty(new SmartPropertyData<SerialStream, SerialPortRequirement>());
            s_syncDataType = CreateProperty(stream => stream.SyncDataType,
                                            new EnumData<SerialStream, DataType>(
                                                (stream, syncDataType) => stream.OnSyncDataTypeChanged(EventArgs.Empty)));
            s_syncData = CreateProperty(stream => stream.SyncData,
                                        new PersistedDoubleData<SerialStream>(
                                            (stream, syncData) => stream.OnSyncDataChanged(EventArgs.Empty)));
            s_idDataType = CreateProperty(stream => stream.IdDataType,
                                          new EnumData<SerialStream, DataType>(
                                              (stream, idDataType) => stream.OnIdDataTypeChanged(EventArgs.Empty)));
            // Packets get SerialPacketValidation, which applies the uniqueness and count rules to
            // the list; no change lambda is passed here.
            s_packets = CreateProperty(stream => stream.Packets,
                                       new PersistedCollectionData<SerialStream, SerialPacketCollection, SerialPacket>(
                                           /* ReSharper disable ImplicitlyCapturedClosure */
                                           new SerialPacketValidation()));
            /* ReSharper restore ImplicitlyCapturedClosure */
            s_serialFunctionalityRequirement = CreateHiddenProperty(new SmartPropertyData<SerialStream, CoreFunctionalityRequirement>());
            // Runs after both s_serialPort and s_serialPortRequirement exist, since it needs both;
            // it ties the hidden requirement's errors to the visible SerialPort property.
            s_serialPort.LinkErrorsFrom(s_serialPortRequirement);
        }

        /// <summary>
        /// Constructs a new instance of the SerialStream class.
        /// </summary>
        /// <param name="direction">The data direction of the stream relative to the device.</param>
        public SerialStream(IOStreamDirection direction)
            : base(direction)
        {
            // The packet list starts empty, while SerialPacketValidation requires exactly one
            // packet, so a new stream fails packet validation until one is added.
            s_packets.SetValue(this, new SerialPacketCollection());
            // Snapshot of the line settings as read through the getters at construction time;
            // Decode maps to Receive and every other direction to Transmit. Key is not set here;
            // UpdateSerialPortRequirement fills it when SerialPort changes or after Deserialize.
            s_serialPortRequirement.SetValue(this, new SerialPortRequirement(KeyValidation.None, FixedRequirements.None)
                                                   {
                                                       Direction = Direction == IOStreamDirection.Decode
                                                                   ? SerialPortDataDirection.Receive
                                                                   : SerialPortDataDirection.Transmit,
                                                       BaudRate = BaudRate,
                                                       Interface = Interface,
                                                       Parity = Parity,
                                                       StopBits = StopBits,
                                                       DataBitCount = DataBits
                                                   });
            // Decode maps to SerialStreamDecode, and any other direction to SerialStreamEncode.
            s_serialFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
                                                            {
                                                                Key = new CoreFunctionalityKey(Direction == IOStreamDirection.Decode
                                                                                               ? CoreFunctionality.SerialStreamDecode
                                                                                               : CoreFunctionality.SerialStreamEncode)
                                                            });
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before anything else, matching Serialize, which writes it before
            // the base data. A reader that is null fails on this call, which is why the CA1062
            // warning is suppressed.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            // The base data comes after the version and before this class's fields, the same order
            // Serialize uses.
            base.Deserialize(reader);
            // The read order must mirror the write order in Serialize field by field; swapping any
            // pair on one side only would load values into the wrong properties.
            s_serialPort.Read(this, reader);
            s_baudRate.Read(this, reader);
            s_interface.Read(this, reader);
            s_parity.Read(this, reader);
            s_stopBits.Read(this, reader);
            s_dataBits.Read(this, reader);
            s_syncDataType.Read(this, reader);
            s_syncData.Read(this, reader);
            s_idDataType.Read(this, reader);
            s_packets.Read(this, reader);
            // Values loaded by Read do not go through the public setters, which are what call the
            // Update methods, so the requirement is refreshed here to match the loaded port key
            // and line settings.
            UpdateSerialPortRequirement();
            UpdateBaudRateRequirement(s_baudRate.GetValue(this));
            UpdateInterfaceRequirement(s_interface.GetValue(this));
            UpdateParityRequirement(s_parity.GetValue(this));
            UpdateStopBitsRequirement(s_stopBits.GetValue(this));
            UpdateDataBitsRequirement(s_dataBits.GetValue(this));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Written first so Deserialize can check the version before reading anything else.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_serialPort.Write(this, writer);
            s_baudRate.Write(this, writer);
            s_interface.Write(this, writer);
            s_parity.Write(this, writer);
            s_stopBits.Write(this, writer);
            s_dataBits.Write(this, writer);
            s_syncDataType.Write(this, writer);
            s_syncData.Write(this, writer);
            s_idDataType.Write(this, writer);
            s_packets.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the mapping to the underlying serial port. 
        /// </summary>
        /// <value>
        /// The mapping to the underlying serial port. 
        /// </value>
        public SerialPortKey SerialPort
        {
            get
            {
                return s_serialPort.GetValue(this);
            }
            set
            {
                // SerialPort checks LockedByParent, while the other setters check IsEditable. It
                // also has no equality check and no undo token, and it never updates the
                // requirement directly; the key update happens in OnSerialPortChanged.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }
                s_serialPort.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the <see cref="SerialPort"/> is changed.
        /// </summary>
        public event EventHandler SerialPortChanged;

        /// <summary>
        /// Subscribers run before UpdateSerialPortRequirement, so during the event the requirement
        /// still holds the previous key.
        /// </summary>
        private void OnSerialPortChanged(EventArgs args)
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot leave a null handler being invoked.
            var handler = SerialPortChanged;
            if (handler != null)
            {
                handler(this, args);
            }
            UpdateSerialPortRequirement();
        }

        private void UpdateSerialPortRequirement()
        {
            s_serialPortRequirement.GetValue(this).Key = SerialPort;
        }
        
        /// <summary>
        /// Gets or sets the baud rate.
        /// </summary>
        /// <value>
        /// The baud rate.
        /// </value>
        public int BaudRate
        {
            get
            {
                return s_baudRate.GetValue(this);
            }
            set
            {
                // An unchanged value returns early, so setting the same baud rate creates no undo
                // entry. The new value and the requirement update are both applied while the undo
                // token is held, before it is disposed.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                if (s_baudRate.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetBaudRateUndoToken))
                    {
                        s_baudRate.SetValue(this, value);
                        UpdateBaudRateRequirement(value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Occurs when the the <see cref="BaudRate"/> is changed.
        /// </summary>
        public event EventHandler BaudRateChanged;

        private void OnBaudRateChanged(EventArgs args)
        {
            var handler = BaudRateChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Called by the BaudRate setter and by Deserialize; it writes only the requirement's
        /// BaudRate field.
        /// </summary>
        private void UpdateBaudRateRequirement(int baudRate)
        {
            s_serialPortRequirement.GetValue(this).BaudRate = baudRate;
        }

        /// <summary>
        /// Interface follows the BaudRate setter pattern: an editability check, a skip when the
        /// value is unchanged, and the value plus requirement update under an undo token.
        /// </summary>
        public SerialPortInterface Interface
        {
            get
            {
                return s_interface.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                if (s_interface.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetInterfaceUndoToken))
                    {
                        s_interface.SetValue(this, value);
                        UpdateInterfaceRequirement(value);
                    }
                }
            }
        }

        public event EventHandler InterfaceChanged;

        private void OnInterfaceChanged(EventArgs args)
        {
            var handler = InterfaceChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Called by the Interface setter and by Deserialize to keep the requirement's Interface in
        /// step.
        /// </summary>
        private void UpdateInterfaceRequirement(SerialPortInterface serialInterface)
        {
            s_serialPortRequirement.GetValue(this).Interface = serialInterface;
        }

        /// <summary>
        /// Gets the <see cref="SerialPortParity"/> mode of the stream.
        /// </summary>
        /// <value>
        /// The serial port mode.
        /// </value>
        public SerialPortParity Parity
        {
            get
            {
                return s_parity.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Like BaudRate, an equal value skips both the undo token and the requirement
                // update.
                if (s_parity.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetParityUndoToken))
                    {
                        s_parity.SetValue(this, value);
                        UpdateParityRequirement(value);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Parity"/> mode changes.
        /// </summary>
        public event EventHandler ParityChanged;

        private void OnParityChanged(EventArgs args)
        {
            var handler = ParityChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Called by the Parity setter and by Deserialize.
        /// </summary>
        private void UpdateParityRequirement(SerialPortParity parity)
        {
            s_serialPortRequirement.GetValue(this).Parity = parity;
        }

        /// <summary>
        /// Gets the number of stop bits.
        /// </summary>
        /// <value>
        /// The number of stop bits.
        /// </value>
        public SerialPortStopPeriodDuration StopBits
        {
            get
            {
                return s_stopBits.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Setting the current value again does nothing, so no undo entry is created.
                if (s_stopBits.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetStopBitsUndoToken))
                    {
                        s_stopBits.SetValue(this, value);
                        UpdateStopBitsRequirement(value);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="StopBits"/> are changed.
        /// </summary>
        public event EventHandler StopBitsChanged;

        private void OnStopBitsChanged(EventArgs args)
        {
            var handler = StopBitsChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Called by the StopBits setter and by Deserialize.
        /// </summary>
        private void UpdateStopBitsRequirement(SerialPortStopPeriodDuration stopBits)
        {
            s_serialPortRequirement.GetValue(this).StopBits = stopBits;
        }

        /// <summary>
        /// Gets the number of data bits.
        /// </summary>
        /// <value>
        /// The number of data bits.
        /// </value>
        public SerialPortDataBitCount DataBits
        {
            get
            {
                return s_dataBits.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Same pattern as the other line settings: the value and the requirement change
                // together, under one undo token.
                if (s_dataBits.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetDataBitsUndoToken))
                    {
                        s_dataBits.SetValue(this, value);
                        UpdateDataBitsRequirement(value);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="DataBits"/> are changed.
        /// </summary>
        public event EventHandler DataBitsChanged;

        private void OnDataBitsChanged(EventArgs args)
        {
            var handler = DataBitsChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Called by the DataBits setter and by Deserialize.
        /// </summary>
        private void UpdateDataBitsRequirement(SerialPortDataBitCount dataBits)
        {
            s_serialPortRequirement.GetValue(this).DataBitCount = dataBits;
        }

        /// <summary>
        /// Gets the type of the sync word data.
        /// </summary>
        /// <value>
        /// The type of the sync word data.
        /// </value>
        public DataType SyncDataType
        {
            get
            {
                return s_syncDataType.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Unlike the line settings, this setter has no equality check, no undo token and
                // no requirement update. Whether the type is usable is checked later, in
                // OnValidate.
                s_syncDataType.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when <see cref="SyncDataType"/> is changed.
        /// </summary>
        public event EventHandler SyncDataTypeChanged;

        private void OnSyncDataTypeChanged(EventArgs args)
        {
            var handler = SyncDataTypeChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Gets or sets the sync word data.
        /// </summary>
        /// <value>
        /// The sync word data.
        /// </value>
        public double SyncData
        {
            get
            {
                return s_syncData.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Any double is accepted here; range and whole-number checks against SyncDataType
                // happen only in OnValidate.
                s_syncData.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the <see cref="SyncData"/> is changed.
        /// </summary>
        public event EventHandler SyncDataChanged;

        private void OnSyncDataChanged(EventArgs args)
        {
            var handler = SyncDataChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Gets or sets the type of the ID data.
        /// </summary>
        /// <value>
        /// The type of the ID data.
        /// </value>
        public DataType IdDataType
        {
            get
            {
                return s_idDataType.GetValue(this);
            }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Accepted as given; OnValidate rejects floating-point types for the ID.
                s_idDataType.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the <see cref="IdDataType"/> is changed.
        /// </summary>
        public event EventHandler IdDataTypeChanged;

        private void OnIdDataTypeChanged(EventArgs args)
        {
            var handler = IdDataTypeChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Gets the packets that are defined within this stream.
        /// </summary>
        /// <value>
        /// A collection of packets.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public SerialPacketCollection Packets
        {
            get
            {
                // Read-only; callers change the returned collection itself, which is the one
                // created in the constructor or loaded by Deserialize.
                return s_packets.GetValue(this);
            }
        }

        /// <summary>
        /// Payload bytes per second, using integer division: BaudRate times data bits, divided by 8
        /// times the bits per frame, where the frame is one extra bit plus the data, stop and
        /// parity bits. For example, with 9600 baud, 8 data bits, 1 stop bit and 0 parity bits this
        /// gives 9600 * 8 / (8 * (1 + 8 + 1 + 0)) = 76800 / 80 = 960. Any remainder is truncated.
        /// </summary>
        internal int DataTransferRate
        {
            get
            {
                return (BaudRate      *                DataBits.NumberOfBits()) /
                       (8             * (1            + DataBits.NumberOfBits() +
                          StopBits.NumberOfBits() + Parity.NumberOfBits()));
            }
        }

        /// <summary>
        /// Each SerialPacket is cast to the base Packet type as the sequence is enumerated.
        /// </summary>
        protected override IEnumerable<Packet> GetPackets()
        {
            return s_packets.GetValue(this).Cast<Packet>();
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public override Guid StreamType
        {
            get
            {
                // The factory's type GUID is chosen by Direction. Any other enum value throws from
                // a property getter, which is why the CA1065 warning is suppressed.
                switch (Direction)
                {
                    case IOStreamDirection.Decode:
                        return SerialDecodeStreamFactory.StreamType;
                    case IOStreamDirection.Encode:
                        return SerialEncodeStreamFactory.StreamType;
                    default:
                        throw new UnexpectedEnumValueException("Direction", (int) Direction, typeof (IOStreamDirection));
                }
            }
        }

        public override string TypeName
        {
            get
            {
                return StreamsResources.SerialStreamTypeName;
            }
        }

        /// <summary>
        /// The key is built from the stream's current Name.
        /// </summary>
        protected override ResourceKey CreateResourceKey()
        {
            return new SerialStreamKey(Name);
        }

        protected override Type ResourceKeyType
        {
            get
            {
                return typeof (SerialStreamKey);
            }
        }

        protected override string GetUriTypeName()
        {
            return "Serial Stream";
        }

        /// <summary>
        /// Errors for the three properties this method checks are cleared before the base
        /// validation runs, so errors from an earlier pass do not remain once the values are fixed.
        /// The sync checks form a chain: a floating-point type is rejected outright, and otherwise
        /// the value is first checked against the type's range and then checked for being a whole
        /// number.
        /// </summary>
        protected override void OnValidate()
        {
            this.ClearErrorsForProperty(s_syncDataType);
            this.ClearErrorsForProperty(s_syncData);
            this.ClearErrorsForProperty(s_idDataType);

            base.OnValidate();
            if (SyncDataType.IsFloatingPoint())
            {
                AddErrorForProperty(s_syncDataType, new ValidationResult(this, StreamsResources.UnsupportedFloatingPointDataType, ValidationSeverity.Error));
            }
            else
            {
                // Limits come from the sync data type. For example, if MaxValue is 255, a SyncData
                // of 256 gets the too-large error and the later checks are skipped.
                var maxMagnitude = SyncDataType.MaxValue();
                var minMagnitude = SyncDataType.MinValue();

                if (SyncData > maxMagnitude)
                {
                    AddErrorForProperty(s_syncData, new ValidationResult(this,
                                                                         string.Format(CultureInfo.CurrentCulture, StreamsResources.SyncDataValueTooLarge, maxMagnitude),
                                                                         ValidationSeverity.Error));
                }
                else if (SyncData < minMagnitude)
                {
                    AddErrorForProperty(s_syncData, new ValidationResult(this,
                                                                         string.Format(CultureInfo.CurrentCulture, StreamsResources.SyncDataValueTooSmall, minMagnitude),
                                                                         ValidationSeverity.Error));
                }
                else
                {
                    var isSigned = SyncDataType.IsSigned();
                    // For signed types the value is compared with its int cast, and for unsigned
                    // types with its uint cast. A fractional value such as 12.5 casts to 12, is
                    // not equal, and fails. A negative value for an unsigned type has already been
                    // caught by the minimum check above.
                    var isInteger = ((isSigned && ((int)SyncData) == SyncData) || (!isSigned && ((uint)SyncData) == SyncData));
                    if (!isInteger)
                    {
                        AddErrorForProperty(s_syncData, new ValidationResult(this, StreamsResources.SyncDataValueIsNotAnInteger, ValidationSeverity.Error));
                    }
                }
            }
            // IdDataType is checked separately from the sync branch, and only for being floating
            // point; it has no value of its own to range-check.
            if (IdDataType.IsFloatingPoint())
            {
                AddErrorForProperty(s_idDataType, new ValidationResult(this, StreamsResources.UnsupportedFloatingPointDataType, ValidationSeverity.Error));
            }
        }

        /// <summary>
        /// Packets must have unique names and unique Ids. The minimum and maximum counts are both
        /// 1, so the list is valid only with exactly one packet.
        /// </summary>
        private sealed class SerialPacketValidation : ListValidation<SerialPacket, SerialStream>
        {
            public SerialPacketValidation()
            {
                AddValidator(new AllUniqueValidator<SerialPacket, string, SerialStream>(packet => packet.Name, StreamsResources.PacketsMustBeUniquelyNamed));
                AddValidator(new AllUniqueValidator<SerialPacket, double, SerialStream>(packet => packet.Id, StreamsResources.EachPacketIdCanOnlyHaveOneInterpretation));
                AddValidator(new MinimumItemCountValidator<SerialPacket, SerialStream>(1, StreamsResources.StreamMustContainAtLeastOnePacket));
                AddValidator(new MaximumItemCountValidator<SerialPacket, SerialStream>(1, StreamsResources.SerialStreamMustContainAtMostOnePacket));
                // Subscribes at most once per packet, keyed in ChangeHandlers, so adding the same
                // packet twice does not double the handlers. A change to the packet's Name or Id
                // revalidates it, keeping the uniqueness checks current.
                AddChangeHandler = (content, packet) =>
                                   {
                                       if (!ChangeHandlers.ContainsKey(content))
                                       {
                                           EventHandler onChange = (sender, args) => Revalidate(packet);
                                           content.NameChanged += onChange;
                                           content.IdChanged += onChange;
                                           ChangeHandlers.Add(content, onChange);
                                       }
                                   };
                // Unsubscribes using the exact delegate stored when the packet was added, since a
                // newly built lambda would not match the one attached. A packet with no stored
                // entry is ignored.
                RemoveChangeHandler = (content, packet) =>
                                      {
                                          EventHandler onChange;
                                          if (ChangeHandlers.TryGetValue(content, out onChange))
                                          {
                                              content.NameChanged -= onChange;
                                              content.IdChanged -= onChange;
                                              ChangeHandlers.Remove(content);
                                          }
                                      };
            }
        }
    }
}

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DordaVio.Calibration;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// This class provides all the information about a Channel.
    /// </summary>
    [DebuggerDisplay("Id: {Id}, HS: {HighSpeedConfigured}, OnSystem: {ExistsOnSystem}, {DataType}, {ChannelType}")]
    public sealed class ChannelInformation
    {
        #region Private Constants

        /// <summary>
        /// This is the current version of the information encoded.
        /// </summary>
        private const Int32 s_currentVersion = 8;

        /// <summary>
        /// This value is used as the unassigned channel identifier
        /// </summary>
        private const Int32 s_unusedId = -1;

        #endregion

        #region Private Fields

        /// <summary>
        /// Set only by the binary-reading constructor. Channels loaded from storage then reject
        /// changes to the settable flags and the high-speed id.
        /// </summary>
        private Boolean m_isReadOnly;

        private Boolean m_forceExistsOnSystem = false;

        private Int32 m_highSpeedId = s_unusedId;

        private Boolean m_isAvailableForWatch = true;
        private Boolean m_isHidden = false;

        /// <summary>
        /// Holds the groups for channels built in code. It is null for channels loaded from
        /// storage, which keep the bit form below instead.
        /// </summary>
        private readonly List<String> m_groups;

        /// <summary>
        /// Loaded channels keep their groups as bits and turn them into names only when Groups is
        /// read, using the owner's group table.
        /// </summary>
        private readonly BitArray m_groupBits;
        private readonly Func<BitArray, IEnumerable<String>> m_bitsToGroups;

        #endregion

        #region Private Static Readonly Fields

        private static readonly UnitsDatabase s_unitsDatabase = UnitsDatabase.Instance;

        /// <summary>
        /// This is a System.Xml.Serialization.XmlSerializer used to serialize PCODE
        /// </summary>
        private static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(PcodeRecord));

        #endregion

        #region Public Constructors

        /// <summary>
        /// Constructor to create calculated channel variant
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="pcode"></param>
        [Obsolete("Use the method with arguments that specify whether this is a diagnostic or protected channel", true)]
        public ChannelInformation(String name, DataType dataType, Quantity quantity, String userUnit, PcodeRecord pcode) :
            this(name, dataType, quantity, userUnit, false, false, pcode) { }

        /// <summary>
        /// Constructor to create calculated channel variant
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="pcode"></param>
        [Obsolete("Use the method with arguments that specify whether this is a protected channel", true)]
        public ChannelInformation(String name, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, PcodeRecord pcode) :
            this(name, dataType, quantity, userUnit, isDiagnostic, false, pcode) { }

        /// <summary>
        /// Constructor to create calculated channel variant
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        /// <param name="pcode"></param>
        [Obsolete("Use the method with argument that specifies the description and groups", true)]
        public ChannelInformation(String name, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, PcodeRecord pcode) :
            this(name, dataType, quantity, userUnit, isDiagnostic, isProtected, pcode, string.Empty, Enumerable.Empty<string>()) { }

        /// <summary>
        /// Constructor to create calculated channel variant
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        /// <param name="pcode"></param>
        /// <param name="description"></param>
        /// <param name="groups"></param>
        public ChannelInformation(String name, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, PcodeRecord pcode, string description, IEnumerable<string> groups) :
            this(name, 0, dataType, dataType, 1.0, 0.0, quantity, userUnit, isDiagnostic, isProtected, description, groups)
        {
            // This check runs only after the chained constructor has finished, so null name or
            // groups errors are raised before a null pcode is reported.
            if (pcode == null)
            {
                throw new ArgumentNullException("pcode");
            }

            // Overwrites the 0 passed to the chained constructor. A math channel built here has no
            // id until something else assigns one.
            Id = s_unusedId;
            Pcode = pcode;
            // Replaces the Basic type that the chained constructor set from gain 1.0 and offset
            // 0.0.
            ChannelType = ChannelType.Math;
        }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        /// <param name="pcode"></param>
        [Obsolete("Use the method with argument that specifies the description and groups", true)]
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, PcodeRecord pcode) :
            this(name, id, dataType, quantity, userUnit, isDiagnostic, isProtected, pcode, string.Empty, Enumerable.Empty<string>()) { }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        /// <param name="pcode"></param>
        /// <param name="description"></param>
        /// <param name="groups"></param>
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, PcodeRecord pcode, string description, IEnumerable<string> groups) :
            this(name, id, dataType, dataType, 1.0, 0.0, quantity, userUnit, isDiagnostic, isProtected, description, groups)
        {
            // As with the id-less form, the Math type is only set after the chained constructor
            // has picked Basic.
            if (pcode == null)
            {
                throw new ArgumentNullException("pcode");
            }

            Pcode = pcode;
            ChannelType = ChannelType.Math;
        }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        [Obsolete("Use the method with arguments that specify whether this is a diagnostic or protected channel", true)]
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit) :
            this(name, id, dataType, quantity, userUnit, false)
        { }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        [Obsolete("Use the method with arguments that specify whether this is a protected channel", true)]
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic) :
            this(name, id, dataType, quantity, userUnit, isDiagnostic, false)
        { }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        [Obsolete("Use the method with argument that specifies the description and groups", true)]
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected) :
            this(name, id, dataType, quantity, userUnit, isDiagnostic, isProtected, string.Empty, Enumerable.Empty<string>()) { }

        /// <summary>
        /// Constructor to create a basic channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="dataType"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        /// <param name="description"></param>
        /// <param name="groups"></param>
        public ChannelInformation(String name, Int32 id, DataType dataType, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, string description, IEnumerable<string> groups) :
            this(name, id, dataType, dataType, 1.0, 0.0, quantity, userUnit, isDiagnostic, isProtected, description, groups) { }

        /// <summary>
        /// Constructor to create a normalized channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="rawDataType"></param>
        /// <param name="normalizedDataType"></param>
        /// <param name="normalizationGain"></param>
        /// <param name="normalizationOffset"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        [Obsolete("Use the method with arguments that specify whether this is a diagnostic or protected channel", true)]
        public ChannelInformation(String name, Int32 id, DataType rawDataType, DataType normalizedDataType, Double normalizationGain, Double normalizationOffset, Quantity quantity, String userUnit) :
            this(name, id, rawDataType, normalizedDataType, normalizationGain, normalizationOffset, quantity, userUnit, false, false)
        { }

        /// <summary>
        /// Constructor to create a normalized channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="rawDataType"></param>
        /// <param name="normalizedDataType"></param>
        /// <param name="normalizationGain"></param>
        /// <param name="normalizationOffset"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        [Obsolete("Use the method with arguments that specify whether this is a protected channel", true)]
        public ChannelInformation(String name, Int32 id, DataType rawDataType, DataType normalizedDataType, Double normalizationGain, Double normalizationOffset, Quantity quantity, String userUnit, Boolean isDiagnostic) :
            this(name, id, rawDataType, normalizedDataType, normalizationGain, normalizationOffset, quantity, userUnit, isDiagnostic, false)
        { }

        /// <summary>
        /// Constructor to create a normalized channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="rawDataType"></param>
        /// <param name="normalizedDataType"></param>
        /// <param name="normalizationGain"></param>
        /// <param name="normalizationOffset"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        [Obsolete("Use the method with argument that specifies the description and groups", true)]
        public ChannelInformation(String name, Int32 id, DataType rawDataType, DataType normalizedDataType, Double normalizationGain, Double normalizationOffset, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected) :
            this(name, id, rawDataType, normalizedDataType, normalizationGain, normalizationOffset, quantity, userUnit, isDiagnostic, isProtected,
                string.Empty, Enumerable.Empty<string>()) { }

        /// <summary>
        /// Constructor to create a normalized channel variant.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id"></param>
        /// <param name="rawDataType"></param>
        /// <param name="normalizedDataType"></param>
        /// <param name="normalizationGain"></param>
        /// <param name="normalizationOffset"></param>
        /// <param name="quantity"></param>
        /// <param name="userUnit"></param>
        /// <param name="isDiagnostic"></param>
        /// <param name="isProtected"></param>
        public ChannelInformation(String name, Int32 id, DataType rawDataType, DataType normalizedDataType, Double normalizationGain, Double normalizationOffset, Quantity quantity, String userUnit, Boolean isDiagnostic, Boolean isProtected, string description, IEnumerable<string> groups)
        {
            if (id < 0)
            {
                throw new ArgumentOutOfRangeException("id");
            }

            if (String.IsNullOrEmpty(name) == true)
            {
                throw new ArgumentNullException("name");
            }

            // A user unit is allowed only with Quantity.User. For any other quantity the unit text
            // comes from the units database instead.
            if (quantity != Quantity.User && String.IsNullOrEmpty(userUnit) == false)
            {
                throw new ArgumentException("userUnit can only be specified if quantity is User Type", "userUnit");
            }

            if (groups == null)
            {
                // Throws ArgumentException rather than ArgumentNullException, so callers that
                // catch by type will see the base type.
                throw new ArgumentException("groups");
            }

            if (quantity == Quantity.User)
            {
                if (userUnit == null)
                {
                    userUnit = String.Empty;
                }
            }
            else
            {
                userUnit = s_unitsDatabase.UnitDesc(quantity, Unit.None);
            }

            // work out what kind of channel we need to create.
            ChannelType channelType;
            // The channel is Normalized exactly when the scaling does something, meaning gain is
            // not 1.0 or offset is not 0.0. Comparisons are exact, so a gain of 1.0000001 still
            // gives a Normalized channel.
            if (normalizationGain != 1.0 || normalizationOffset != 0.0)
            {
                channelType = ChannelType.Normalized;
            }
            else
            {
                channelType = ChannelType.Basic;
                // A Basic channel has no scaling, so any normalized type the caller passed is
                // discarded and the raw type is used for both.
                normalizedDataType = rawDataType;
            }

            Name = name;
            Description = description ?? String.Empty;
            Quantity = quantity;
            UserUnit = userUnit;
            DataType = normalizedDataType;
            RawDataType = rawDataType;
            Id = id;
            ChannelType = channelType;
            NormalizationGain = normalizationGain;
            NormalizationOffset = normalizationOffset;
            IsDiagnostic = isDiagnostic;
            IsProtected = isProtected;
            m_groups = groups.ToList();
        }

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Construct a ChannelInformation object from data stored in a binary reader.
        /// </summary>
        /// <param name="reader">The reader containing the information.</param>
        /// <param name="bitsToGroups">The function to use to convert bits to groups</param>
        internal ChannelInformation(BinaryReader reader, Func<BitArray, IEnumerable<String>> bitsToGroups)
        {
            m_bitsToGroups = bitsToGroups;
            Int32 version = reader.ReadInt32();

            // if the data is written with a newer version abort
            if (version > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
            }

            Name = reader.ReadString();
            DataType = (DataType)reader.ReadInt32();
            Quantity = (Quantity)reader.ReadInt32();
            UserUnit = reader.ReadString();
            ChannelType = (ChannelType)reader.ReadInt32();
            switch (ChannelType)
            {
                case ChannelType.Basic:
                    Id = reader.ReadInt32();
                    RawDataType = DataType;
                    NormalizationGain = 1.0;
                    NormalizationOffset = 0.0;
                    break;
                case ChannelType.Normalized:
                    Id = reader.ReadInt32();
                    RawDataType = (DataType)reader.ReadInt32();
                    NormalizationGain = reader.ReadDouble();
                    NormalizationOffset = reader.ReadDouble();
                    break;
                case ChannelType.Math:
                    // Ids for math channels were stored only from version 6 on. Older data gives
                    // them the unused id.
                    if (version > 5)
                    {
                        Id = reader.ReadInt32();
                    }
                    else
                    {
                        Id = s_unusedId;
                    }

                    Pcode = LoadPCode(reader);
                    RawDataType = DataType;
                    NormalizationGain = 1.0;
                    NormalizationOffset = 0.0;
                    break;
                default:
                    // An unknown type code means the stream cannot be parsed further, since each
                    // type has a different layout after this point.
                    throw new UnexpectedEnumValueException("ChannelType", unchecked((Int32)ChannelType), typeof(ChannelType));
            }

            if (version > 1)
            {
                IsDiagnostic = reader.ReadBoolean();

                if (version > 2)
                {
                    IsProtected = reader.ReadBoolean();

                    if (version > 3)
                    {
                        // Data before version 4 has no high-speed id. It keeps the field's unused
                        // default, so HighSpeedConfigured is false.
                        HighSpeedId = reader.ReadInt32();

                        if (version > 4)
                        {
                            IsAvailableForWatch = reader.ReadBoolean();

                            // Version 6 added only the math-channel id read above, so this level
                            // reads nothing more itself.
                            if (version > 5)
                            {
                                if (version > 6)
                                {
                                    IsHidden = reader.ReadBoolean();

                                    // Before version 8 there are no group bits, which leaves both
                                    // group fields null for such channels.
                                    if (version > 7)
                                    {
                                        Description = reader.ReadString();
                                        m_groupBits = reader.ReadBitArray();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Set last, because the setters called above would throw once the channel is
            // read-only.
            m_isReadOnly = true;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// This method serializes the object into a binary format.
        /// </summary>
        /// <param name="writer">The writer to use to serialize to.</param>
        /// <param name="groupsToBits">The function to use to convert groups to bits</param>
        internal void Serialize(BinaryWriter writer, Func <IEnumerable<string>, BitArray> groupsToBits)
        {
            writer.Write(s_currentVersion);
            writer.Write(Name);
            writer.Write((Int32)DataType);
            writer.Write((Int32)Quantity);
            writer.Write(UserUnit);
            writer.Write((Int32)ChannelType);
            switch (ChannelType)
            {
                case ChannelType.Basic:
                    writer.Write(Id);
                    break;
                case ChannelType.Normalized:
                    writer.Write(Id);
                    writer.Write((Int32)RawDataType);
                    writer.Write(NormalizationGain);
                    writer.Write(NormalizationOffset);
                    break;
                case ChannelType.Math:
                    writer.Write(Id);
                    // The pcode XML is written with a length prefix so the reader can limit the
                    // XML parser to exactly these bytes.
                    SavePCode(Pcode, writer);
                    break;
                default:
                    throw new UnexpectedEnumValueException("ChannelType", unchecked((Int32)ChannelType), typeof(ChannelType));
            }

            writer.Write(IsDiagnostic);
            writer.Write(IsProtected);
            writer.Write(HighSpeedId);
            writer.Write(IsAvailableForWatch);
            writer.Write(IsHidden);
            writer.Write(Description ?? String.Empty);
            writer.Write(groupsToBits(m_groups ?? (m_groupBits == null ? Enumerable.Empty<string>() : Groups)));

            return;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// To write PCODE.
        /// </summary>
        /// <param name="pcode"></param>
        /// <param name="writer"></param>
        private static void SavePCode(PcodeRecord pcode, BinaryWriter writer)
        {
            // We write a zero-length value to mark the start
            // of our substream and store the offset of the
            // length value in startOfSubstream.
            Int64 startOfSubstream = writer.BaseStream.Position;
            Int32 length = 0;
            writer.Write(length);

            // We serialize the PCode into the stream
            Int64 endOfLengthValue = writer.BaseStream.Position;
            s_serializer.Serialize(writer.BaseStream, pcode);

            // We determine the length of the serialized data
            // by querying the current position in the stream
            Int64 endOfSubstream = writer.BaseStream.Position;

            // We move back to our length value write Int32 length
            // of our encoded substream.  We then move forward to
            // the end of the substream.
            writer.BaseStream.Position = startOfSubstream;
            // The length counts only the XML bytes, not the 4-byte prefix. If the prefix sits at
            // position 100 and the XML ends at 340, the length is 340 - 104 = 236.
            length = (Int32)(endOfSubstream - endOfLengthValue);
            writer.Write(length);
            // Returns to the end so the fields that follow are written after the XML and do not
            // overwrite it.
            writer.BaseStream.Position = endOfSubstream;
        }

        /// <summary>
        /// To read PCODE as a substream (so xml reading doesn't swallow anything).
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private static PcodeRecord LoadPCode(BinaryReader reader)
        {
            PcodeRecord pcodeRecord;

            // We read the Int32 and from that we determine the end of our substream
            Int32 length = reader.ReadInt32();
            Int64 startOfSubstream = reader.BaseStream.Position;

            // The substream's end bound is inclusive, hence the -1. For a length of 236 starting
            // at 104, it covers bytes 104 to 339.
            using (SubStream subStream = new SubStream(reader.BaseStream, startOfSubstream, startOfSubstream + length - 1))
            {
                pcodeRecord = (PcodeRecord)s_serializer.Deserialize(subStream);
            }

            return pcodeRecord;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The channel type defines what properties are available. For example,
        /// only normalized and math channels define normalization gain and offset.
        /// Only math channels define PCODE.
        /// </summary>
        public ChannelType ChannelType { get; private set; }

        /// <summary>
        /// This property gets the channel name. The name is symbolic and used
        /// within applications to access this channel.
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// This property give the channel description. The description is of use
        /// to end users as it describes the channel in a human readable manner
        /// </summary>
        public String Description { get; private set; }

        /// <summary>
        /// This property gets the data type of the channel.
        /// </summary>
        public DataType DataType { get; private set; }

        /// <summary>
        /// This property gets the raw data type. This is the data type before
        /// the normalization scaling is applied.
        /// </summary>
        public DataType RawDataType { get; private set; }

        /// <summary>
        /// The physical quantity that this value represents. This is symbolic data. For example,
        /// time is stored in seconds but is presented to the user in a different form.
        /// </summary>
        public Quantity Quantity { get; private set; }

        /// <summary>
        /// The user defined unit of this channel.  This is for future use to support
        /// user defined units, only valid when <see cref="Quantity"/> is <see cref="Quantity.User"/>.
        /// </summary>
        public String UserUnit { get; private set; }

        /// <summary>
        /// Whether this channel is expected to exist on system. For all channel
        /// types this will be true, except for math channels that haven't been
        /// calculated yet.
        /// </summary>
        public Boolean ExistsOnSystem
        {
            // Non-math channels always count as present. Math channels count only when forced, and
            // this decides whether a channel's id goes into the data set's id-to-name mapping.
            get { return (ChannelType != ChannelType.Math || ForceExistsOnSystem); }
        }

        /// <summary>
        /// Ensures this channel will report existing on the system. This is required
        /// to build math channels as they do not exist on the system.
        /// </summary>
        public Boolean ForceExistsOnSystem
        {
            get { return m_forceExistsOnSystem; }
            set
            {
                if (m_isReadOnly) { throw new InvalidOperationException(); }
                m_forceExistsOnSystem = value;
            }
        }

        /// <summary>
        /// A value indicating whether the channel is a diagnostic channel.
        /// </summary>
        public Boolean IsDiagnostic { get; private set; }

        /// <summary>
        /// The numeric identifier for the channel.
        /// </summary>
        public Int32 Id { get; private set; }

        /// <summary>
        /// The numeric identifier for the high speed version of this channel.
        /// </summary>
        public Int32 HighSpeedId
        {
            get { return m_highSpeedId; }
            internal set
            {
                if (m_isReadOnly) { throw new InvalidOperationException(); }
                m_highSpeedId = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not this channel was configured as a high speed channel or not.
        /// </summary>
        public Boolean HighSpeedConfigured
        {
            // Compares with the unused id, so any other value, including 0, counts as configured.
            get { return m_highSpeedId != s_unusedId; }
        }

        /// <summary>
        /// This property gets the calibration function (PCODE instructions) used to
        /// calculate the value of a virtual channel. For example, speed may be calculated
        /// using this method rather than recorded directly.
        /// </summary>
        public PcodeRecord Pcode { get; private set; }

        /// <summary>
        /// This property gets the normalization gain. This value is only
        /// defined if ChannelType is set to ChannelType.Normalized. This scales the value
        /// by the provided amount when converting from rawDataType to dataType.
        /// </summary>
        public Double NormalizationGain { get; private set; }

        /// <summary>
        /// This property gets the normalization offset. This value is only
        /// defined if channelType is set to ChannelType.Normalized. This offsets the value
        /// by the provided amount when converting from rawDataType to dataType.
        /// </summary>
        public Double NormalizationOffset { get; private set; }

        /// <summary>
        /// This property defined whether the channel is protected.  When protected
        /// an extra protection key must be entered by a user before starting a session.
        /// </summary>
        public Boolean IsProtected { get; private set; }

        /// <summary>
        /// This property indicates whether the channel is available for watch (LUI, VIDS2, etc)
        /// </summary>
        public Boolean IsAvailableForWatch
        {
            get { return m_isAvailableForWatch; }
            set
            {
                if (m_isReadOnly) { throw new InvalidOperationException(); }
                m_isAvailableForWatch = value;
            }
        }

        /// <summary>
        /// A value indicating whether the channel is a hidden channel.
        /// </summary>
        public Boolean IsHidden
        {
            get { return m_isHidden; }
            set
            {
                if (m_isReadOnly) { throw new InvalidOperationException(); }
                m_isHidden = value;
            }
        }

        /// <summary>
        /// Gets the channel groups
        /// </summary>
        public IEnumerable<string> Groups
        {
            get
            {
                // Channels built in code return their stored list. Loaded ones decode their bits
                // on each read, so the result depends on the owner's group table at that moment.
                return m_groups ?? m_bitsToGroups(m_groupBits);
            }
        }

        #endregion
    }
}

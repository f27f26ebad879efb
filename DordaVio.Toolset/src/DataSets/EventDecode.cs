using DordaVio.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Properties;

namespace DordaVio.Toolset.DataSets {
    #region Event Decode DataSet Classes
    /// <summary>
    /// Defines an argument to an event decode string
    /// </summary>
    public sealed class EventDecodeArgument {
        /// <summary>
        /// Constructs a new numeric argument
        /// </summary>
        /// <param name="dataType">Type of the numeric argument</param>
        /// <param name="start">Start of the numeric argument being decoded</param>
        public EventDecodeArgument(DataType dataType, int start) {
            if (start < 0) {
                throw new ArgumentOutOfRangeException("start");
            }

            DataType = dataType;
            Start = start;
        }

        /// <summary>
        /// Constructs a new string argument
        /// </summary>
        /// <param name="start">Start of the string being decoded</param>
        /// <param name="length">Length of the string</param>
        public EventDecodeArgument(int start, int length) {
            if (start < 0) {
                throw new ArgumentOutOfRangeException("start");
            }

            // String arguments need at least one byte. Numeric arguments take their size from
            // DataType.
            if (length <= 0) {
                throw new ArgumentOutOfRangeException("length");
            }

            IsString = true;
            Start = start;
            Length = length;
        }

        /// <summary>
        /// Constructs a EventDecodeArgument from raw data
        /// </summary>
        /// <param name="reader">Reader to extract the information from</param>
        internal EventDecodeArgument(BinaryReader reader) {
            // Field order here must match Serialize: Start, IsString, then either Length or
            // DataType.
            Start = reader.ReadInt32();
            IsString = reader.ReadBoolean();

            if (IsString) {
                Length = reader.ReadInt32();
            }
            else {
                this.DataType = (DataType)reader.ReadInt32();
            }
        }

        /// <summary>
        /// Serializes the object into the passed in BinaryWriter
        /// </summary>
        /// <param name="writer">Writer to output the data to</param>
        internal void Serialize(BinaryWriter writer) {
            writer.Write(Start);
            writer.Write(IsString);
            
            if (IsString) {
                writer.Write(Length);
            }
            else {
                writer.Write((int)DataType);
            }
        }

        /// <summary>
        /// Gets the type of the decode data
        /// </summary>
        /// <remarks>This property is valid when IsString is false</remarks>
        public DataType DataType { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this argument is a string
        /// </summary>
        public bool IsString { get; private set; }

        /// <summary>
        /// Gets the start of the decode argument
        /// </summary>
        public int Start { get; private set; }

        /// <summary>
        /// Gets the length of the decode argument
        /// </summary>
        public int Length { get; private set; }
    }

    /// <summary>
    /// Main data set class for handling event decodes
    /// </summary>
    public sealed class EventDecodeDataSet {
        readonly Dictionary<uint, DecodeInformation> m_decodeData = new Dictionary<uint, DecodeInformation>();
        GroupInformation m_groupInfo;
        const int s_currentVersion = 3;
        const string s_datasetName = "EventDecode";

        /// <summary>
        /// Constructs a EventDecodeDataSet
        /// </summary>
        /// <param name="setupIdentifier">Setup Identifier this event data set was associated with</param>
        /// <param name="infoDataSize">Size of the event information block to allocate</param>
        public EventDecodeDataSet(Guid setupIdentifier, int infoDataSize) {
            SetupIdentifier = setupIdentifier;
            IsReadOnly = false;
            EventInformationDataSize = infoDataSize;
            m_groupInfo = new GroupInformation();
        }

        /// <summary>
        /// Constructs a EventDecodeDataSet from a store
        /// </summary>
        /// <param name="store">Store to read the configuration from</param>
        public EventDecodeDataSet(IDataSetStore store) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }

            IsReadOnly = true;
            Stream dataset = null;
            if (store.DataSets.TryGetValue(s_datasetName, out dataset)) {
                dataset.Seek(0, SeekOrigin.Begin);
                // The reader is not disposed, so the store's stream stays open after loading.
                BinaryReader reader = new BinaryReader(dataset);

                // The version read here is for the data set layout. Each entry and the group block
                // carry their own version numbers.
                int version = reader.ReadInt32();
                if (version > s_currentVersion) {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                EventInformationDataSize = reader.ReadInt32();
                int numObjects = reader.ReadInt32();
                for (int i = 0; i < numObjects; i++) {
                    uint id = reader.ReadUInt32();
                    // The lambda reads the m_groupInfo field at call time, not now. Group info is
                    // only read after all decode entries, so group names are resolved
                    // lazily once the field holds the loaded groups.
                    m_decodeData.Add(id, new DecodeInformation(reader, b => m_groupInfo.BitsToGroups(b)));
                }

                // Version 1 streams end after the entries. Version 2 adds the setup identifier,
                // and version 3 also adds group information.
                if (version > 1) {
                    SetupIdentifier = reader.ReadGuid();
                    if(version > 2) {
                        m_groupInfo = new GroupInformation(reader);
                    }
                }
                else {
                    SetupIdentifier = Guid.Empty;
                }

                // Before version 3 no group names were stored, so an empty, writable set is used.
                // Entries with group bits would then resolve to no groups.
                if(version < 3) {
                    m_groupInfo = new GroupInformation();
                }
            }
            else {
                // A store without an event data set cannot be loaded at all, unlike the lap marker
                // data set.
                throw new IOException(DataSetsResources.EventsNotDefined);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read-only
        /// </summary>
        public bool IsReadOnly { get; }

        /// <summary>
        /// Gets all of the groups protected by this group security container
        /// </summary>
        public IEnumerable<string> Groups {
            get {
                return m_groupInfo.Groups;
            }
        }

        /// <summary>
        /// Gets a dictionary of all of the event mappings
        /// </summary>
        internal IDictionary<uint, string> EventMapping {
            get {
                // This returns a snapshot. Later Add calls do not show up in a dictionary already
                // returned.
                return new ReadOnlyDictionary<uint, string>(m_decodeData.ToDictionary(d => d.Key, d => d.Value.Name));
            }
        }

        /// <summary>
        /// Creates a dataset that captures the information in this class
        /// </summary>
        /// <param name="store">Store to add the dataset to</param>
        public void CreateDataSet(IDataSetStore store) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }

            Stream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);

            writer.Write(s_currentVersion);
            writer.Write(EventInformationDataSize);
            writer.Write(m_decodeData.Count);

            foreach (var d in m_decodeData) {
                writer.Write(d.Key);
                // Groups are stored as bits indexed by their position in m_groupInfo. This only
                // works because Add merged every event's groups into m_groupInfo before this
                // point.
                d.Value.Serialize(writer, m_groupInfo.GroupsToBits);
            }
            // The write order must match the read order in the store constructor: version, size,
            // count, entries, identifier, then groups.
            writer.Write(SetupIdentifier);
            m_groupInfo.Serialize(writer);
            // The stream is rewound so that the store constructor reads from the version field.
            ms.Seek(0, SeekOrigin.Begin);

            store.DataSets.Add(s_datasetName, ms);
        }

        /// <summary>
        /// Adds the decode definition for a specific event ID (fills out the metadata)
        /// </summary>
        /// <param name="id">Event ID to fill out data for</param>
        /// <param name="name">Name of the event</param>
        /// <param name="message">Message to decode</param>
        /// <param name="args">Arguments in the decode information</param>
        [Obsolete("Use the new method arguments that specify whether this is a diagnostic and/or protected event", true)]
        public void Add(uint id, string name, string message, IEnumerable<EventDecodeArgument> args) {
            Add(id, name, false, false, message, args, null, Enumerable.Empty<string>());
        }

        /// <summary>
        /// Adds the decode definition for a specific event ID (fills out the metadata)
        /// </summary>
        /// <param name="id">Event ID to fill out data for</param>
        /// <param name="name">Name of the event</param>
        /// <param name="isDiagnostic">Whether this is a diagnostic event</param>
        /// <param name="message">Message to decode</param>
        /// <param name="args">Arguments in the decode information</param>
        [Obsolete("Use the new method arguments that specify whether this a protected event", true)]
        public void Add(uint id, string name, bool isDiagnostic, string message, IEnumerable<EventDecodeArgument> args) {
            Add(id, name, isDiagnostic, false, message, args, null, Enumerable.Empty<string>());
        }

        /// <summary>
        /// Adds the decode definition for a specific event ID (fills out the metadata)
        /// </summary>
        /// <param name="id">Event ID to fill out data for</param>
        /// <param name="name">Name of the event</param>
        /// <param name="isDiagnostic">Whether this is a diagnostic event</param>
        /// <param name="isProtected">Whether this is a protected event</param>
        /// <param name="message">Message to decode</param>
        /// <param name="args">Arguments in the decode information</param>
        /// <param name="description">The description for this event</param>
        /// <param name="groups">The groups required to access this event</param>
        public void Add(uint id, string name, bool isDiagnostic, bool isProtected, string message, IEnumerable<EventDecodeArgument> args, string description, IEnumerable<string> groups) {
            // Data sets loaded from a store are read-only, and adding to them throws.
            if (IsReadOnly) {
                throw new InvalidOperationException();
            }

            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }

            if (message == null) {
                throw new ArgumentNullException("message");
            }

            // An empty message is allowed only when there are no arguments to format into it.
            if (string.IsNullOrEmpty(message) && (args != null) && (args.Any())) {
                throw new ArgumentNullException("message", "No message provided for arguments");
            }

            // Ids must be unique. A second definition for the same id throws instead of replacing
            // the first.
            if (m_decodeData.ContainsKey(id)) {
                throw new ArgumentException("An event with this id has already been defined");
            }

            if(groups == null) {
                throw new ArgumentNullException("groups");
            }

            // Groups are merged only after the entry is added, and both happen after all checks. A
            // rejected call leaves the group set unchanged.
            m_decodeData.Add(id, new DecodeInformation(name, isDiagnostic, isProtected, message, args, description, groups));
            m_groupInfo.Merge(groups);
        }

        /// <summary>
        /// Determines if the event decode is really a diagnostic event (which means it probably shouldn't be parsed/logged)
        /// </summary>
        /// <param name="id">Id to the event we are looking for</param>
        /// <returns>True if the decode is a diagnostic event, false otherwise
        /// (Note that unknown events are considered diagnostic events and default to true)</returns>
        public bool EventIsDiagnostic(uint id) {
            // Unknown ids count as diagnostic, so callers skipping diagnostic events also skip
            // events with no definition.
            bool ret = true;
            DecodeInformation data;
            if (m_decodeData.TryGetValue(id, out data)) {
                ret = data.IsDiagnostic;
            }

            return ret;
        }

        /// <summary>
        /// Decodes an event using the event ID and information buffer
        /// </summary>
        /// <param name="id">Event ID of the event to decode</param>
        /// <param name="infoReader">Raw information buffer associated with the event</param>
        /// <param name="message">String decode for the event</param>
        /// <param name="info">Raw information buffer that was in the event</param>
        /// <returns>String name of the event</returns>
        [Obsolete("Use the method that allows decode errors to be reported", true)]
        public string Decode(uint id, ByteReader infoReader, out string message, out byte[] info) {
            Decode(id, infoReader, out var name, out message, out info);
            return name;
        }

        /// <summary>
        /// Decodes an event using the event ID and information buffer
        /// </summary>
        /// <param name="id">Event ID of the event to decode</param>
        /// <param name="infoReader">Raw information buffer associated with the event</param>
        /// <param name="name">String name of the event</param>
        /// <param name="message">String decode for the event</param>
        /// <param name="info">Raw information buffer that was in the event</param>
        /// <returns>True if decode was successful (name, message, and data are filled out)</returns>
        public bool Decode(uint id, ByteReader infoReader, out string name, out string message, out byte[] info) {
            if (infoReader == null) {
                throw new ArgumentNullException("infoReader");
            }

            bool ret = false;
            DecodeInformation data;
            if (m_decodeData.TryGetValue(id, out data)) {
                name = data.Name;
                ret = data.Decode(infoReader, EventInformationDataSize, out message);
                // Data.Decode always leaves the stream at the start plus EventInformationDataSize,
                // so stepping back by that size returns to the start of the information block. The
                // raw bytes can then be copied into info, and the stream still ends one full block
                // further on.
                infoReader.Stream.Position -= EventInformationDataSize;
            }
            else {
                // Unknown ids are shown as eight-digit hex, for example id 42 gives "0x0000002A".
                // The same text is used as the message.
                name = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", id);
                message = name;

                // return true because we are reading and throwing away the info data
                // and the stream position will be in the right place for the next event
                ret = true;
            }

            // Every event, known or unknown, consumes exactly EventInformationDataSize bytes here.
            // This keeps the stream aligned on the next event's record.
            info = new byte[EventInformationDataSize];
            infoReader.ReadRawBytes(info);

            return ret;
        }

        /// <summary>
        /// Gets the maximum size of the event information data for this event type.
        /// </summary>
        public int EventInformationDataSize { get; }

        /// <summary>
        /// Gets the setup identifier that this event data set was associated with.
        /// </summary>
        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// Gets the events associated with the set. Be aware that the collection will be updated as the data
        /// for the setup reloaded. Consumers should catch errors emitted due to the collection changing while
        /// processing in a for(int i = 0; i &lt; collection.Count; i++) loop.
        /// </summary>
        public IEnumerable<IEventInformation> Events {
            get {
                return m_decodeData.Values;
            }
        }

        private sealed class EventDecodeArgumentComparer : IComparer<KeyValuePair<int, EventDecodeArgument>> {
            public int Compare(KeyValuePair<int, EventDecodeArgument> x, KeyValuePair<int, EventDecodeArgument> y) {
                return Comparer<int>.Default.Compare(x.Value.Start, y.Value.Start);
            }
        }

        /// <summary>
        /// Private class for event decoding
        /// </summary>
        sealed class DecodeInformation : IEventInformation {
            readonly List<KeyValuePair<int, EventDecodeArgument>> m_args;
            readonly List<string> m_groups;
            readonly BitArray m_groupBits;
            readonly Func<BitArray, IEnumerable<string>> m_bitsToGroups;
            readonly string m_message;
            const int s_currentVersion = 4;
            static readonly EventDecodeArgumentComparer s_comparer = new EventDecodeArgumentComparer();
            const string s_source = "EventDecodeDataSet";

            /// <summary>
            /// Constructs a DecodeInformation from its data
            /// </summary>
            /// <param name="name">Name of the event</param>
            /// <param name="isDiagnostic">Whether this is a diagnostic event</param>
            /// <param name="isProtected">Whether this is a protected event</param>
            /// <param name="message">Message to decode</param>
            /// <param name="args">Arguments in the decode information</param>
            /// <param name="description">The description for this event</param>
            /// <param name="groups">The groups required to access this event</param>
            public DecodeInformation(string name, bool isDiagnostic, bool isProtected, string message, IEnumerable<EventDecodeArgument> args, string description, IEnumerable<string> groups) {
                Name = name;
                Description = description;
                IsDiagnostic = isDiagnostic;
                IsProtected = isProtected;
                m_message = message;
                m_groups = groups.ToList();

                if ((args != null) && (args.Any())) {
                    m_args = new List<KeyValuePair<int, EventDecodeArgument>>();
                    int index = 0;
                    foreach (var arg in args) {
                        m_args.Add(new KeyValuePair<int, EventDecodeArgument>(index, arg));
                        ++index;
                    }
                    // Arguments are read in buffer order, sorted by Start. Key keeps the caller's
                    // original position, which is the placeholder index in the message. Example:
                    // args given as (Start 4, Start 0) get keys 0 and 1. The read at offset 0
                    // fills messageArgs[1], so "{1}" shows the value at offset 0.
                    m_args.Sort(s_comparer);
                }
            }

            /// <summary>
            /// Constructs a DecodeInformation from a raw data stream
            /// </summary>
            /// <param name="reader">Reader to initialize the class from</param>
            public DecodeInformation(BinaryReader reader, Func<BitArray, IEnumerable<string>> bitsToGroups) {
                m_bitsToGroups = bitsToGroups;

                int version = reader.ReadInt32();
                if (version > s_currentVersion) {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                Name = reader.ReadString();
                m_message = reader.ReadString();
                int numArgs = reader.ReadInt32();
                if (numArgs > 0) {
                    m_args = new List<KeyValuePair<int, EventDecodeArgument>>();

                    for (int i = 0; i < numArgs; i++) {
                        int index = reader.ReadInt32();
                        EventDecodeArgument a = new EventDecodeArgument(reader);
                        m_args.Add(new KeyValuePair<int, EventDecodeArgument>(index, a));
                    }
                }
                // Each version adds fields after the previous ones. Older streams leave
                // IsDiagnostic, IsProtected, Description and the group bits at their defaults.
                if (version > 1) {
                    IsDiagnostic = reader.ReadBoolean();
                    if (version > 2) {
                        IsProtected = reader.ReadBoolean();

                        if(version > 3) {
                            Description = reader.ReadString();
                            // Bits are only meaningful against the group list of the owning data
                            // set, which is why they are converted through m_bitsToGroups.
                            m_groupBits = reader.ReadBitArray();
                        }
                    }
                }
            }

            /// <summary>
            /// Serializes the Decode Information into the currently associated data file
            /// </summary>
            /// <param name="writer">Writer to serialize into</param>
            public void Serialize(BinaryWriter writer, Func<IEnumerable<string>, BitArray> groupsToBits) {
                writer.Write(s_currentVersion);
                writer.Write(Name);
                writer.Write(m_message);
                // The argument count is written even when there are no arguments. The reader
                // relies on it and leaves m_args null for zero.
                writer.Write(m_args == null ? 0 : m_args.Count);
                if (m_args != null) {
                    foreach (var arg in m_args) {
                        // The original placeholder index is stored with each argument, so the
                        // sorted order and the index mapping both survive a reload.
                        writer.Write(arg.Key);
                        arg.Value.Serialize(writer);
                    }
                }

                writer.Write(IsDiagnostic);
                writer.Write(IsProtected);
                // A null description is written as an empty string, so after a reload Description
                // is empty rather than null.
                writer.Write(Description ?? string.Empty);
                // Loaded entries hold only group bits, so their groups are decoded from them.
                writer.Write(groupsToBits(m_groups ?? (m_groupBits == null ? Enumerable.Empty<string>() : m_bitsToGroups(m_groupBits))));
            }

            /// <summary>
            /// Gets the name of this event
            /// </summary>
            public string Name { get; }

            public string Description { get; }

            public bool IsDiagnostic { get; }

            public bool IsProtected { get; }

            public IEnumerable<string> Groups {
                get {
                    // Only the in-memory constructor sets m_groups. Entries loaded from a stream
                    // resolve their groups from bits through the data set's current group
                    // information.
                    return m_groups ?? m_bitsToGroups(m_groupBits);
                }
            }

            /// <summary>
            /// Decodes an event using the information buffer
            /// </summary>
            /// <param name="reader">Raw information buffer associated with the event</param>
            /// <param name="infoDataSize">Size of the information buffer</param>
            /// <param name="message">String decode for the event</param>
            /// <returns>True if decode was successful</returns>
            [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "A new binary reader is being constructed from a shared stream, because of this we cannot get order of operations because we will (in error situations) be disposing two objects that refer to the same base stream")]
            public bool Decode(ByteReader reader, int infoDataSize, out string message) {
                bool ret = false;
                // All argument offsets and the final position are computed from this block start.
                long start = reader.Stream.Position;

                // Ensure this is a valid decode by checking to see if the data size is long enough 
                // The datasize is zero terminated, we need to see if we are less than the amount of info data in the event
                if (reader.Stream.Position - start < infoDataSize) {
                    // Simple case, no arguments
                    if (m_args == null || m_args.Count == 0) {
                        message = m_message;
                        ret = true;
                    }
                    else {
                        // Decode the data
                        object[] messageArgs = new object[m_args.Count];

                        foreach (var arg in m_args) {
                            // Seek to where we need to start reading from and start reading
                            reader.Stream.Position = start + arg.Value.Start;
                            if (arg.Value.IsString) {
                                try {
                                    // Key is the placeholder index, so the results come out in
                                    // message order whatever the read order.
                                    messageArgs[arg.Key] = reader.ReadAsciiString(arg.Value.Length);
                                }
                                catch (System.Text.DecoderFallbackException) {
                                    // A string that cannot be decoded is replaced by a fixed text
                                    // instead of failing the whole event.
                                    messageArgs[arg.Key] = Resources.CorruptStringEventDecode;
                                }
                            }
                            else {
                                switch (arg.Value.DataType) {
                                    case DataType.F32:
                                        messageArgs[arg.Key] = reader.Read<float>();
                                        break;
                                    case DataType.F64:
                                        messageArgs[arg.Key] = reader.Read<double>();
                                        break;
                                    case DataType.S16:
                                        messageArgs[arg.Key] = reader.Read<Int16>();
                                        break;
                                    case DataType.S32:
                                        messageArgs[arg.Key] = reader.Read<Int32>();
                                        break;
                                    case DataType.S8:
                                        messageArgs[arg.Key] = reader.Read<SByte>();
                                        break;
                                    case DataType.U16:
                                        messageArgs[arg.Key] = reader.Read<UInt16>();
                                        break;
                                    case DataType.U32:
                                        messageArgs[arg.Key] = reader.Read<UInt32>();
                                        break;
                                    case DataType.U8:
                                        messageArgs[arg.Key] = reader.Read<byte>();
                                        break;
                                    default:
                                        // An unknown data type is not caught here. It propagates
                                        // to the caller of Decode.
                                        throw new UnexpectedEnumValueException("DataType", (int)arg.Value.DataType, typeof(DataType));
                                }
                            }
                        }

                        // Format the actual message
                        try {
                            message = string.Format(CultureInfo.InvariantCulture, m_message, messageArgs);
                            ret = true;
                        }
                        catch (FormatException e) {
                            // A message whose placeholders don't match the arguments is logged and
                            // reported as a failed decode (ret stays false). It is not thrown.
                            Log.Add(Severity.Error, s_source, "Failed to decode event ({0})", e.Message);
                            message = DataSetsResources.FailedToDecodeEvent;
                        }
                    }
                    // Ensure we're in the right place
                    reader.Stream.Position = start + infoDataSize;
                }
                else {
                    // Move to the end of the stream as the event information size will not encompass all information
                    reader.Stream.Position = reader.Stream.Length - 1;
                    message = DataSetsResources.FailedToDecodeEvent;
                }

                return ret;
            }
        }
    }
    #endregion

    #region Group Information Class
    /// <summary>
    /// Container class used to store information about group security
    /// </summary>
    sealed class GroupInformation {
        const int s_currentVersion = 1;
        readonly bool m_isReadOnly;
        readonly HashSet<string> m_groups = new HashSet<string>();

        /// <summary>
        /// Constructs a new instance of the GroupInformation class
        /// </summary>
        internal GroupInformation() { }

        /// <summary>
        /// Constructs a new instance of the GroupInformation class from a reader
        /// </summary>
        /// <param name="reader">Reader to read from</param>
        internal GroupInformation(BinaryReader reader) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }
            var version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
            }

            var groupCount = reader.ReadInt32();
            for (var i = 0; i < groupCount; i++) {
                var groupName = reader.ReadString();
                m_groups.Add(groupName);
            }
            // A loaded group set is fixed, so Merge throws on it. This matches the read-only data
            // set that loads it.
            m_isReadOnly = true;
        }
        
        /// <summary>
        /// Serializes the group information into the associated data file
        /// </summary>
        /// <param name="writer">Writer to serialize into</param>
        internal void Serialize(BinaryWriter writer) {
            writer.Write(s_currentVersion);
            writer.Write(m_groups.Count);
            foreach(var group in m_groups) {
                writer.Write(group);
            }
        }

        /// <summary>
        /// Merges the specified groups into the current group information set
        /// </summary>
        /// <param name="groups">Collection of groups to merge</param>
        internal void Merge(IEnumerable<string> groups) {
            if(m_isReadOnly) {
                throw new InvalidOperationException();
            }
            // Duplicate group names collapse, because m_groups is a set.
            m_groups.UnionWith(groups);
        }

        /// <summary>
        /// Converts the specified BitArray into a set of security groups
        /// </summary>
        /// <param name="bits">Bits to convert</param>
        /// <returns>Collection of security groups</returns>
        internal IEnumerable<String> BitsToGroups(BitArray bits) {
            // Bit i maps to the i-th group in m_groups' enumeration order. If fewer bits than
            // groups are stored, no groups are returned at all.
            if (m_groups.Any() && bits.Count >= m_groups.Count) {
                using(IEnumerator<string> groupEnumerator = m_groups.GetEnumerator()) {
                    IEnumerator bitEnumerator = bits.GetEnumerator();
                    while(groupEnumerator.MoveNext() && bitEnumerator.MoveNext()) {
                        if((bool)bitEnumerator.Current) {
                            yield return groupEnumerator.Current;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a group collection into a set of bits
        /// </summary>
        /// <param name="groups">Groups to convert</param>
        /// <returns>The specified groups set as bits in a BitArray</returns>
        internal BitArray GroupsToBits(IEnumerable<string> groups) {
            // Bit positions follow m_groups' order, matching BitsToGroups. A group that was never
            // merged cannot be encoded and throws.
            var result = new BitArray(m_groups.Count);
            foreach(var group in groups) {
                var index = m_groups.ToList().IndexOf(group);
                if(index >= 0) {
                    result.Set(index, true);
                }
                else {
                    throw new ArgumentException("Attempting to handle a group that is not present in the dataset.");
                }
            }
            return result;
        }

        public IEnumerable<string> Groups {
            get {
                return m_groups;
            }
        }
    }
    #endregion

    #region LapMarkerDataSet
    /// <summary>
    /// Class used to store information about lap markers
    /// </summary>
    public sealed class LapMarkerDataSet {
        const int s_currentVersion = 1;
        const string s_datasetName = "LapMarker";

        /// <summary>
        /// Constructs a new instance of the LapMarkerDataSet
        /// </summary>
        public LapMarkerDataSet(uint eventId, uint lapNumberOffset) {
            EventId = eventId;
            LapNumberOffset = lapNumberOffset;
            IsValid = true;
        }

        /// <summary>
        /// Constructs a new instance of the LapMarkerDataSet
        /// </summary>
        /// <param name="store">Store to read the configuration from</param>        
        public LapMarkerDataSet(IDataSetStore store) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }

            Stream dataset = null;
            // When the store has no lap marker data set, IsValid stays false and EventId and
            // LapNumberOffset stay 0.
            if (store.DataSets.TryGetValue(s_datasetName, out dataset)) {
                dataset.Position = 0;
                // The reader is created with leaveOpen, so disposing it leaves the store's stream
                // usable.
                using (BinaryReader reader = new BinaryReader(dataset, System.Text.Encoding.UTF8, true)) {
                    int version = reader.ReadInt32();
                    if (version > s_currentVersion) {
                        throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                    }
                    EventId = reader.ReadUInt32();
                    LapNumberOffset = reader.ReadUInt32();
                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// Creates a dataset that captures the information in this class
        /// </summary>
        /// <param name="store">Store to add the dataset to</param>
        public void CreateDataSet(IDataSetStore store) {
            if (store == null) {
                throw new ArgumentNullException("store");
            }

            Stream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);

            writer.Write(s_currentVersion);
            writer.Write(EventId);
            writer.Write(LapNumberOffset);

            // The stream is rewound so that readers of the store start at the version field.
            ms.Position = 0;
            store.DataSets.Add(s_datasetName, ms);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the EventID
        /// </summary>
        public uint EventId { get; private set; }

        /// <summary>
        /// Gets the LapNumberOffset
        /// </summary>
        public uint LapNumberOffset { get; private set; }
    }
    #endregion
}

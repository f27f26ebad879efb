using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using DordaVio.Calibration;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// This is a container class that contains all the channel information.
    /// This can be stored as and extracted from a data set.
    /// </summary>
    public sealed class ChannelInformationDataSet
    {
        #region Private Constants

        /// <summary>
        /// This is the current version of the data set encoding.
        /// </summary>
        private const Int32 s_currentVersion = 5;

        /// <summary>
        /// This is the name of the data set inside the persistent storage.
        /// </summary>
        private const String s_datasetName = "ChannelInfo";

        #endregion

        #region Private Fields

        /// <summary>
        /// Keyed by channel name. Adding a second channel with the same name throws.
        /// </summary>
        private readonly Dictionary<String, ChannelInformation> m_channels = new Dictionary<String, ChannelInformation>();
        /// <summary>
        /// Maps both normal and high-speed ids to names. Ids must be unique across both, or adding
        /// them throws.
        /// </summary>
        private readonly Dictionary<Int32, String> m_channelMapping = new Dictionary<Int32, String>();
        /// <summary>
        /// This is reassigned only in constructors. In the loading constructor it is null while
        /// channels are read; the group lambda runs only when Groups is read later.
        /// </summary>
        private readonly GroupInformation m_groupInfo = null;

        /// <summary>
        /// Not readonly, because loading replaces it. The BitFields view is rebuilt after loading
        /// so that it wraps the replacement.
        /// </summary>
        private IDictionary<String, BitField[]> m_bitFields = new Dictionary<String, BitField[]>();

        #endregion

        #region Public Constructors

        /// <summary>
        /// Creates an empty ChannelInformationDataSet and
        /// opens it for writing.
        /// </summary>
        /// <param name="setupIdentifier">The identifier that uniquely identifies the setup that this data relates to</param>
        [Obsolete("Specify setup protection code", true)]
        public ChannelInformationDataSet(Guid setupIdentifier)
        {
            IsReadOnly = false;
            SetupIdentifier = setupIdentifier;
            CreateCollections();
            m_groupInfo = new GroupInformation();
        }

        /// <summary>
        /// Creates an empty ChannelInformationDataSet and
        /// opens it for writing.
        /// </summary>
        /// <param name="setupIdentifier">The identifier that uniquely identifies the setup that this data relates to</param>
        public ChannelInformationDataSet(Guid setupIdentifier, MemoryStream setupProtectionCode) :
            this(setupIdentifier, setupProtectionCode, null)
        {
        }

        /// <summary>
        /// Creates an empty ChannelInformationDataSet and
        /// opens it for writing.
        /// </summary>
        /// <param name="setupIdentifier">The identifier that uniquely identifies the setup that this data relates to</param>
        public ChannelInformationDataSet(Guid setupIdentifier, MemoryStream setupProtectionCode, MemoryStream seriesProtectionCode)
        {
            IsReadOnly = false;
            SetupIdentifier = setupIdentifier;

            if (setupProtectionCode != null)
            {
                // Copies the bytes into a new non-writable stream, so later changes to the
                // caller's stream do not reach this set.
                SetupProtectionCode = new MemoryStream(setupProtectionCode.ToArray(), false);
            }

            if (seriesProtectionCode != null)
            {
                SeriesProtectionCode = new MemoryStream(seriesProtectionCode.ToArray(), false);
            }

            CreateCollections();
            m_groupInfo = new GroupInformation();
        }

        /// <summary>
        /// Reads the ChannelInformationDataSet from the stream
        /// stored in the dataset store.
        /// </summary>
        /// <param name="store"></param>
        public ChannelInformationDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            // Loading reads the fields in the exact order CreateDataSet writes them: version,
            // channels, bit-field XML, setup id, the two protection codes, then groups.
            if (store.DataSets.TryGetValue(s_datasetName, out Stream stream))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(stream);
                Int32 version = reader.ReadInt32();

                if (version > s_currentVersion)
                {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                Int32 numChannels = reader.ReadInt32();
                for (Int32 index = 0; index < numChannels; index++)
                {
                    // The lambda reads m_groupInfo when it runs, not now, so channels decode their
                    // groups with the table assigned later in this constructor.
                    ChannelInformation channel = new ChannelInformation(reader, bits => m_groupInfo.BitsToGroups(bits));
                    AddChannelInformation(channel);
                }

                Int32 length = reader.ReadInt32();
                Int64 startOfSubstream = stream.Position;
                XmlDocument document = new XmlDocument();
                // The XML is read through a bounded substream so that the document loader cannot
                // consume the fields that follow it.
                using (SubStream subStream = new SubStream(stream, startOfSubstream, startOfSubstream + length - 1))
                {
                    document.Load(subStream);
                }

                IDictionary<String, BitField[]> bitFields = XmlBitFieldHelper.DictionaryFromXml(document);
                if (bitFields != null)
                {
                    m_bitFields = bitFields;
                }

                if (version > 1)
                {
                    SetupIdentifier = reader.ReadGuid();
                    if (version > 2)
                    {
                        Int32 codeLength = reader.ReadInt32();
                        SetupProtectionCode = new MemoryStream(reader.ReadBytes(codeLength), false);
                        if (version > 3)
                        {
                            Int32 seriesCodeLength = reader.ReadInt32();
                            SeriesProtectionCode = new MemoryStream(reader.ReadBytes(seriesCodeLength), false);
                            if (version > 4)
                            {
                                m_groupInfo = new GroupInformation(reader);
                            }
                        }
                    }
                }
                else
                {
                    // Version 1 does not support global identifier.
                    SetupIdentifier = Guid.Empty;
                }

                // Data with no group table gets an empty one, so Groups and the decoding lambda
                // always have a table to use.
                if (version < 5)
                {
                    m_groupInfo = new GroupInformation();
                }
            }
            else
            {
                throw new IOException(DataSetsResources.ChannelsNotDefined);
            }

            IsReadOnly = true;

            // Must come after m_bitFields may have been replaced, or BitFields would wrap the old
            // empty dictionary.
            CreateCollections();
        }

        #endregion

        /// <summary>
        /// Writes the whole set as one stream under the fixed data-set name. The group bits for
        /// each channel come from m_groupInfo, which AddChannel has merged.
        /// </summary>
        public void CreateDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            Stream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(s_currentVersion);
            writer.Write(m_channels.Count);
            foreach (ChannelInformation channel in m_channels.Values)
            {
                channel.Serialize(writer, groups => m_groupInfo.GroupsToBits(groups));
            }

            // Uses the same length-prefix pattern as the pcode, so the loader can bound the XML
            // document to its own bytes.
            Int64 startOfSubstream = stream.Position;
            Int32 length = 0;
            writer.Write(length);

            Int64 endOfLengthValue = stream.Position;
            XmlDocument document = XmlBitFieldHelper.ToXml(m_bitFields, "Toolset", "Toolset Internal");
            document.Save(stream);

            Int64 endOfSubstream = stream.Position;
            stream.Position = startOfSubstream;
            length = (Int32)(endOfSubstream - endOfLengthValue);
            writer.Write(length);
            stream.Position = endOfSubstream;

            writer.Write(SetupIdentifier);
            if (SetupProtectionCode != null)
            {
                // The protection codes are written as a length followed by raw bytes. An absent
                // code is written as length 0, so on reload it becomes an empty stream and not
                // null.
                writer.Write((Int32)SetupProtectionCode.Length);
                SetupProtectionCode.Seek(0, SeekOrigin.Begin);
                SetupProtectionCode.CopyTo(stream);
            }
            else
            {
                writer.Write((Int32)(0));
            }

            if (SeriesProtectionCode != null)
            {
                writer.Write((Int32)SeriesProtectionCode.Length);
                SeriesProtectionCode.Seek(0, SeekOrigin.Begin);
                SeriesProtectionCode.CopyTo(stream);
            }
            else
            {
                writer.Write((Int32)(0));
            }

            m_groupInfo.Serialize(writer);

            // rewind stream
            stream.Seek(0, SeekOrigin.Begin);
            store.DataSets.Add(s_datasetName, stream);
        }

        #region Private Methods

        private void CreateCollections()
        {
            ChannelMapping = new ReadOnlyDictionary<Int32, String>(m_channelMapping);
            BitFields = new ReadOnlyDictionary<String, BitField[]>(m_bitFields);
            Channels = new ReadOnlyDictionary<String, ChannelInformation>(m_channels);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This property shows whether the ChannelInformationDataSet is open for writing.
        /// </summary>
        public Boolean IsReadOnly { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// This methods adds channel information to this container. This method throws
        /// an exception if a duplicate channel is added or this container is read only.
        /// </summary>
        /// <param name="channel"></param>
        public void AddChannel(ChannelInformation channel)
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException();
            }

            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }

            AddChannelInformation(channel);

            m_groupInfo.Merge(channel.Groups);
        }

        /// <summary>
        /// The private method to add the channel and update the channel mapping
        /// </summary>
        /// <param name="channel"></param>
        private void AddChannelInformation(ChannelInformation channel)
        {
            // Only channels that exist on the system get id mappings. Math channels that are not
            // forced stay out, so their unused ids never collide.
            if (channel.ExistsOnSystem)
            {
                m_channelMapping.Add(channel.Id, channel.Name);
                if (channel.HighSpeedConfigured)
                {
                    m_channelMapping.Add(channel.HighSpeedId, channel.Name);
                }
            }

            // Runs after the id mappings, so a duplicate name throws with the ids already added to
            // the mapping.
            m_channels.Add(channel.Name, channel);
        }

        /// <summary>
        /// Adds high speed information to existing channel information.
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="highSpeedId"></param>
        public void AddHighSpeedChannel(String channelName, Int32 highSpeedId)
        {
            // Unknown names are ignored silently. There is no read-only check here, but the
            // HighSpeedId setter throws for loaded channels.
            if (Channels.TryGetValue(channelName, out ChannelInformation channel))
            {
                channel.HighSpeedId = highSpeedId;
                // A high-speed id that is already mapped throws here, after the channel's id has
                // already been changed.
                m_channelMapping.Add(highSpeedId, channelName);
            }
        }

        /// <summary>
        /// This method allows for the adding of information about the available bit fields
        /// for a bit channel. These fields give values a meaning. For example, a raw channel
        /// value of 0 may be an indicator for door state, 1 = closed, 0 = open etc.
        /// Not all bit channels have these, though only those that do can be used.
        /// This method throws exceptions in the cases of duplication or value clashes.
        /// </summary>
        /// <param name="channelName">The name of the channel.</param>
        /// <param name="bitFields">The bit fields available for this channel.</param>
        public void AddBitFieldInformation(String channelName, IEnumerable<BitField> bitFields)
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException();
            }

            if (String.IsNullOrEmpty(channelName))
            {
                throw new ArgumentNullException("channelName");
            }

            if (bitFields == null)
            {
                throw new ArgumentNullException("bitFields");
            }

            if (m_channels.ContainsKey(channelName) == false)
            {
                throw new ArgumentOutOfRangeException("channelName", "No channel by this name has been defined.");
            }

            if (m_bitFields.ContainsKey(channelName))
            {
                throw new ArgumentException("Bit fields have already been provided for the named channel.");
            }

            // Copies the input into an array, so later changes to the caller's sequence are not
            // reflected in the set.
            List<BitField> fields = new List<BitField>(bitFields);

            m_bitFields.Add(channelName, fields.ToArray());
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// This property gives access to the mapping between channel identifier and channel name.
        /// This is a convenience property to simplify look up.
        /// </summary>
        public IDictionary<Int32, String> ChannelMapping { get; private set; }

        /// <summary>
        /// This property gives access to the bitfield information available in
        /// this dataset. This allows for look up of the bit fields available for any
        /// bit channel available in this set.
        /// </summary>
        public IDictionary<String, BitField[]> BitFields { get; private set; }

        /// <summary>
        /// This property provides you access to the contents of this channel information set.
        /// </summary>
        public IDictionary<String, ChannelInformation> Channels { get; private set; }

        /// <summary>
        /// The identifier uniquely identifies a given stream of data. There is a 1-1 mapping between a download.
        /// </summary>
        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// The protection code of the setup.
        /// </summary>
        public MemoryStream SetupProtectionCode { get; private set; }

        /// <summary>
        /// The protection code of the series.
        /// </summary>
        public MemoryStream SeriesProtectionCode { get; private set; }

        /// <summary>
        /// This property provides access to the available channel groups
        /// </summary>
        public IEnumerable<String> Groups => m_groupInfo.Groups;
        #endregion
    }
}

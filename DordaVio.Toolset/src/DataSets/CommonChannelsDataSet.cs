using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace DordaVio.Toolset.DataSets
{
    public sealed class CommonChannelsDataSet : IDisposable
    {
        public CommonChannelsDataSet(IDataSetStore store)
        {
            // store must be valid
            if (store == null)
                throw new ArgumentNullException("store");

            // intialize stuff
            IsReadOnly = store.IsReadOnly;

            // do we have an existing settings set
            Stream s;
            if (store.DataSets.TryGetValue(s_datasetName, out s))
            {
                // rewind stream read to start
                s.Seek(0, SeekOrigin.Begin);
                var r = new BinaryReader(s);

                // Check version number
                var version = r.ReadInt32();
                // Versions at or below the current one load; only a newer format is refused, since
                // its layout can't be known here.
                if (version > s_currentVersion)
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);

                // read the remaining data
                var count = r.ReadInt32();
                for (var i = 0; i < count; i++)
                {
                    var cc = r.ReadEnum<CommonChannel>();
                    var name = r.ReadString();
                    // Indexer assignment, so a repeated channel keeps its last name instead of
                    // throwing.
                    m_commonChannels[cc] = name;
                }
            }

            // Create our own stream and register it with the store
            if (!IsReadOnly)
            {
                m_stream = new MemoryStream();
                // Save before Add so the stream already holds the full table, rewound to zero,
                // when the store receives it.
                Save();
                store.DataSets.Add(s_datasetName, m_stream, mayBeFlushed: true);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // m_stream is null when read-only or already disposed, so a second Dispose does
            // nothing.
            if (disposing && m_stream != null)
            {
                // Save changes to our stream before we clean up
                if (!IsReadOnly)
                    Save();

                // clear our settings (don't dispose, we'll do that when the settingsSet is disposed of)
                m_stream = null;
            }
        }

        private void Save()
        {
            // Rewrite from offset zero in the same layout the constructor reads: version, count,
            // then a key and name per entry.
            m_stream.Seek(0, SeekOrigin.Begin);
            var w = new BinaryWriter(m_stream);

            // write what version this is
            w.Write(s_currentVersion);

            // write the common channel names
            var count = m_commonChannels.Count;
            w.Write(count);
            foreach (var kv in m_commonChannels)
            {
                w.Write(kv.Key);
                w.Write(kv.Value);
            }

            // Expected to rewind to beginning for reading
            m_stream.Seek(0, SeekOrigin.Begin);
        }

        public bool IsReadOnly { get; private set; }

        public string this[CommonChannel channel]
        {
            get
            {
                string name;
                // A stored name takes precedence; a channel with neither a stored nor a default
                // name throws KeyNotFoundException.
                if (!m_commonChannels.TryGetValue(channel, out name))
                {
                    // no current, return the default
                    name = s_defaultCommonChannels[channel];
                }
                return name;
            }

            set
            {
                // A read-only set has no stream, so an edit could never be written back.
                if (IsReadOnly)
                    throw new ReadOnlyException();
                if (!Enum.IsDefined(typeof(CommonChannel), channel))
                    throw new ArgumentOutOfRangeException("channel");
                // Empty names are rejected too, with the same exception as null.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("value");

                m_commonChannels[channel] = value;
            }
        }

        static Dictionary<CommonChannel, string> PopulateDefaultCommonChannelNames()
        {
            var defaults = new Dictionary<CommonChannel, string>();
            defaults[CommonChannel.LapDistance] = "Lap Distance";
            return defaults;
        }

        private Stream m_stream;

        private readonly Dictionary<CommonChannel, string> m_commonChannels = new Dictionary<CommonChannel, string>();
        const int s_currentVersion = 1;      // version of the file we're creating

        const string s_datasetName = "CommonChannels";

        /// <summary>
        /// Only LapDistance has a default.
        /// </summary>
        static readonly Dictionary<CommonChannel, string> s_defaultCommonChannels = PopulateDefaultCommonChannelNames();
    }
}

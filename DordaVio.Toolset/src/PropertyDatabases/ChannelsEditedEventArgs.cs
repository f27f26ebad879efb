/*
 * Carries the set of channel identifiers that were edited and exposes them through a read-only
 * wrapper. Custom serialization writes only the hash set, under the "Items" key. The wrapper is
 * rebuilt in the deserialization callback, after the whole object graph has been read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.PropertyDatabases
{
    [Serializable]
    public sealed class ChannelsEditedEventArgs : EventArgs, ISerializable, IDeserializationCallback
    {
        /// <summary>
        /// Duplicate identifiers collapse because they go into a HashSet.
        /// </summary>
        internal ChannelsEditedEventArgs(IEnumerable<ChannelIdentifier> identifiers)
        {
            m_channelsHashSet = new HashSet<ChannelIdentifier>(identifiers);
            m_channelsReadOnlyCollection = new ReadOnlyWrapperCollection<ChannelIdentifier>(m_channelsHashSet);
        }

        internal ChannelsEditedEventArgs(ChannelIdentifier identifier)
        {
            m_channelsHashSet = new HashSet<ChannelIdentifier>();
            m_channelsHashSet.Add(identifier);
            m_channelsReadOnlyCollection = new ReadOnlyWrapperCollection<ChannelIdentifier>(m_channelsHashSet);
        }

        #region Serialization Routines

        /// <summary>
        /// Only the set is restored here, and the wrapper stays null until OnDeserialization runs.
        /// A HashSet restored this way fills in its elements during its own deserialization
        /// callback.
        /// </summary>
        private ChannelsEditedEventArgs(SerializationInfo info, StreamingContext context)
        {
            m_channelsHashSet = (HashSet<ChannelIdentifier>)info.GetValue(s_hashSetSerializationKey, typeof(HashSet<ChannelIdentifier>));
        }

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            m_channelsReadOnlyCollection = new ReadOnlyWrapperCollection<ChannelIdentifier>(m_channelsHashSet);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // The constructor reads the set back under the same key, so renaming the key breaks
            // data that was already serialized.
            info.AddValue(s_hashSetSerializationKey, m_channelsHashSet);
        }

        #endregion // Serialization Routines
        #region Class Data Members

        private readonly HashSet<ChannelIdentifier> m_channelsHashSet;
        /// <summary>
        /// Not readonly, because OnDeserialization assigns it outside any constructor.
        /// </summary>
        private ICollection<ChannelIdentifier> m_channelsReadOnlyCollection;

        private const string s_hashSetSerializationKey = "Items";

        #endregion // Class Data Members
        #region Properties

        public ICollection<ChannelIdentifier> Identifiers
        {
            get
            {
                return m_channelsReadOnlyCollection;
            }
        }

        #endregion // Properties
    }
}

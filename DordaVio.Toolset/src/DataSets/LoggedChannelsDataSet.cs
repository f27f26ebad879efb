using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// The PC private data set that describes what a setup logs, for the normal logger
    /// ("LoggedChannels") or the scrutineering logger ("ScrutineeringLoggedChannels"): the
    /// channels logged, with whether each was chosen explicitly (rather than logged because
    /// another channel needs it); the number of loggers; the channel that reports the logging
    /// memory remaining; and the TCP port the device offloads from (0 when the setup does not
    /// give one). A store without the data set gives an instance that is not valid and logs nothing.
    /// </summary>
    public sealed class LoggedChannelsDataSet
    {
        private const int s_currentVersion = 1;

        private const string s_dataSetName = "LoggedChannels";

        private const string s_scrutineeringDataSetName = "ScrutineeringLoggedChannels";

        private readonly Dictionary<string, bool> m_channels = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the description from a PC private store.
        /// </summary>
        /// <param name="store">The PC private store.</param>
        /// <param name="isScrutineering"><c>true</c> for the scrutineering logger.</param>
        public LoggedChannelsDataSet(IDataSetStore store, bool isScrutineering)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            MaxLoggers = 1;
            LoggingMemoryRemainingChannelName = string.Empty;

            if (store.DataSets.TryGetValue(isScrutineering ? s_scrutineeringDataSetName : s_dataSetName, out Stream stream))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(stream);

                int version = reader.ReadInt32();
                if (version > s_currentVersion)
                {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                SetupIdentifier = reader.ReadGuid();
                MaxLoggers = reader.ReadInt32();
                OffloadPort = reader.ReadUInt16();
                LoggingMemoryRemainingChannelName = reader.ReadString();

                int channelCount = reader.ReadInt32();
                for (int channel = 0; channel < channelCount; channel++)
                {
                    string name = reader.ReadString();
                    m_channels[name] = reader.ReadBoolean();
                }

                IsValid = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the store held the data set.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the identifier of the setup the data set belongs to.
        /// </summary>
        public Guid SetupIdentifier { get; private set; }

        /// <summary>
        /// Gets the number of loggers the setup logs with (at least one).
        /// </summary>
        public int MaxLoggers { get; private set; }

        /// <summary>
        /// Gets the TCP port the device offloads from, or 0 when the setup does not give one.
        /// </summary>
        public ushort OffloadPort { get; private set; }

        /// <summary>
        /// Gets the name of the channel that reports the logging memory remaining; empty when there is none.
        /// </summary>
        public string LoggingMemoryRemainingChannelName { get; private set; }

        /// <summary>
        /// Determines whether a channel is logged because it was chosen (rather than only needed by another).
        /// </summary>
        public bool IsChannelExplicitlyLogged(string channelName)
        {
            return channelName != null && m_channels.TryGetValue(channelName, out bool isExplicit) && isExplicit;
        }
    }
}

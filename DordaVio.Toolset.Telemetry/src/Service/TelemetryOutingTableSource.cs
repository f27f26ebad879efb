using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Service.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Telemetry source for a single table of an outing.
    /// </summary>
    sealed internal class TelemetryOutingTableSource : IDisposable
    {
        #region Variables
        readonly int m_tableIndex;
        /// <summary>
        /// The header is a 4-byte second followed by a 3-byte offset (16-bit plus 8-bit field): 4 +
        /// 2 + 1 = 7 bytes before the channel data.
        /// </summary>
        const int s_channelDataPacketHeaderSize = 7;
        /// <summary>
        /// An outing is marked idle once no packet has arrived for this long.
        /// </summary>
        static readonly TimeSpan s_idleTime = TimeSpan.FromSeconds(20);
        const string s_source = "TelemetryOutingTableSource";
        readonly StatisticsOuting m_radioStatistics;// Statistics for the radio as a whole

        int m_nextSampleOffset;// offset (in bytes) that we expect the next extracted channel sample to be at
        int m_nextPacketOffset;// offset (in bytes) that we expect the next outgoing packet to be at
        int m_channelBytesPerSecond;// Number of channel bytes to expect per second

        // Variables for statistics
        int m_bytesReceivedThisSecond;    // bytes received this second. Must be reset at each second

        readonly Dictionary<string, TelemetryChannel> m_channels = new Dictionary<string, TelemetryChannel>();
        TickTable m_tickTable;

        // Variable used to handle first packet
        bool m_firstChannelPacket = true;

        /// <summary>
        /// int.MinValue means no second has been seen yet; a valid packet second is always greater
        /// than or equal to it.
        /// </summary>
        int m_firstSecond = int.MinValue;
        int m_lastSecond = int.MinValue;

        ChannelStream m_channelStream = new ChannelStream();
        #endregion Variables

        #region Initialisation and termination
        internal TelemetryOutingTableSource(int tableIndex, TelemetryOuting outing, StatisticsOuting radioStatistics)
        {
            m_tableIndex = tableIndex;
            Outing = outing;
            LastPacketTime = DateTime.UtcNow;
            m_radioStatistics = radioStatistics;
        }

        public void Dispose()
        {
            Dispose(isDisposing: true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Fields are nulled after disposal so a second Dispose call disposes nothing
                // again.
                if (m_channelStream != null)
                {
                    m_channelStream.Dispose();
                    m_channelStream = null;
                }

                if (m_tickTable != null)
                {
                    m_tickTable.Dispose();
                    m_tickTable = null;
                }
            }
        }
        #endregion Initialisation and termination

        #region Properties
        public TelemetryOuting Outing { get; private set; }

        public DateTime LastPacketTime { get; set; }

        public IEnumerable<string> Channels => m_channels.Keys;
        #endregion Properties

        #region Methods
        internal void SetTelemetrySender(TelemetrySender sender)
        {
            foreach (TelemetryChannel channel in m_channels.Values)
            {
                channel.SetTelemetrySender(sender);
            }
        }

        internal void SetTelemetryLogger(TelemetryLogger logger)
        {
            foreach (TelemetryChannel channel in m_channels.Values)
            {
                channel.SetTelemetryLogger(logger);
            }
        }

        internal void StopLogging()
        {
            foreach (TelemetryChannel channel in m_channels.Values)
            {
                channel.StopLogging();
            }
        }

        internal void StartLogging()
        {
            foreach (TelemetryChannel channel in m_channels.Values)
            {
                channel.StartLogging();
            }
        }

        /// <summary>
        /// Returns false while the outing is idle. Setting LastPacketTime to DateTime.MaxValue
        /// makes later time differences negative, so the timeout work runs only once until Update
        /// sets LastPacketTime back to the current time.
        /// </summary>
        internal bool PerformPeriodicTasks()
        {
            // Check for time-out of the outing
            //
            var timeSinceLastPacket = (DateTime.UtcNow - LastPacketTime);
            if (timeSinceLastPacket >= s_idleTime)
            {
                // The outing has timed-out. Mark it as idle
                //
                LastPacketTime = DateTime.MaxValue;

                foreach (TelemetryChannel fc in m_channels.Values)
                {
                    fc.TimeOut();
                }

                // Rewinds, steps through every tick until MoveNext reports the end, then rewinds
                // again so the next packet starts from the first tick.
                if (m_tickTable != null)
                {
                    m_tickTable.Reset();
                    do
                    {
                    }
                    while (m_tickTable.MoveNext());
                    m_tickTable.Reset();
                }
            }

            // A timed-out outing reports false here on every call until Update is called again.
            return LastPacketTime != DateTime.MaxValue;
        }

        /// <summary>
        /// Adding the same channel name twice throws from Dictionary.Add. Flag channels, maths
        /// channels and channels without a positive rate get no TelemetryChannel.
        /// </summary>
        internal void CreateTelemetryChannels(TelemetryChannelsDataSet telemetryChannelDataSet, ChannelInformationDataSet channelInformationDataSet, IEnumerable<string> tableChannels, bool allowProtectedChannels, Dictionary<string, IChannelInformation> newItems)
        {
            foreach (string channelName in tableChannels)
            {
                ChannelInformation channelInformation;
                if (channelInformationDataSet.Channels.TryGetValue(channelName, out channelInformation))
                {
                    // This channel appears in the packet, but is it enabled for telemetry?
                    bool chanDiagnostic = channelInformation.IsDiagnostic && telemetryChannelDataSet.IsChannelExplicitlySent(m_tableIndex, channelName);

                    switch (channelInformation.ChannelType)
                    {
                        case ChannelType.Basic:
                        case ChannelType.Normalized:
                            if (channelInformation.DataType == DataType.U8)
                            {
                                // Do nothing for flag channels - they are handled separately
                                continue;
                            }
                            int samplesPerSecond = telemetryChannelDataSet.GetRateForChannel(m_tableIndex, channelName);

                            if (samplesPerSecond > 0)
                            {
                                // Normal channel - lookup the rate, and add to the packet procesor.

                                // Create a telemetry packet processor for this channel
                                TelemetryChannel teleChan = Outing.CreateTelemetryChannel(channelInformation, samplesPerSecond, chanDiagnostic);
                                m_channels.Add(channelName, teleChan);
                                // Protected channels are still decoded, but are only published
                                // through newItems when allowProtectedChannels is set.
                                if (newItems != null && (!channelInformation.IsProtected | allowProtectedChannels))
                                {
                                    newItems[channelName] = teleChan.Information;
                                }
                            }
                            else
                            {
                                Log.Add(Severity.Warning, s_source, "Skipping: '{0}' as it has been defined for telemetry as a non-math channel, but does not have an associated rate.", channelName);
                            }
                            break;

                        case ChannelType.Math:
                            // Nothing to do for maths channels
                            break;
                        default:
                            // Any ChannelType other than the three handled above stops channel
                            // creation with an exception.
                            throw new UnexpectedEnumValueException("ChannelType", (int)channelInformation.ChannelType, typeof(ChannelType));
                    }
                }
                else
                {
                    Log.Add(Severity.Information, s_source, "'{0}' has been defined for telemetry but does not exist in the setup", channelName);
                }
            }
            // The tick table is built only after every channel is added, because it is sized from
            // the full channel set.
            CreateTickTable();
        }

        private void CreateTickTable()
        {
            // With no channels the tick table stays null, and AddPacket then ignores every packet.
            if (m_channels.Any())
            {
                // The callback reads m_lastSecond when it is invoked, not when it is created, so
                // it reports the second being decoded at that moment.
                m_tickTable = new TickTable(m_channels.Values,
                    delegate (int rate, bool isHighestRate)
                    {
                        Outing.OnSignalCompletedRate(this, m_lastSecond, rate, isHighestRate);
                    });
                // This also resets the individual tick channels
                // Therefore, reset the start time of each
                // And determine how many bytes we expect to receive each second
                //
                m_channelBytesPerSecond = 0;
                m_tickTable.Reset();
                // Reset leaves Current on the first tick, so a do-while is needed to count it. For
                // example, if one second's ticks are ten 2-byte samples and one 4-byte sample, the
                // total is 24 bytes.
                do
                {
                    m_channelBytesPerSecond += m_tickTable.Current.SampleSize;
                }
                while (m_tickTable.MoveNext());
                m_tickTable.Reset();
            }
        }

        /// <summary>
        /// Loop through each value in the incoming packet.
        /// </summary>
        /// <param name="packet">packet to process</param>
        /// <param name="isLittleEndian">byte order of the packet data</param>
        internal bool AddPacket(byte[] packet, bool isLittleEndian)
        {
            // Only the first channel packet can return true, and only when the outing is logging.
            bool createLogFileRequired = false;

            if (m_tickTable != null)
            {
                // This will be the second of the packet header.
                int second;
                int packetOffset;

                // Extract the header for this packet
                using (Stream miscDataStream = new MemoryStream(packet, false))
                {
                    ByteReader dataReader = new ByteReader(miscDataStream, isLittleEndian);
                    // The packet second is converted from the header's epoch to the one used here
                    // by subtracting the epoch difference.
                    second = dataReader.Read<int>() - (int)(DordaVio.Time.EpochTimeDifferenceSeconds);
                    // The offset is 24 bits wide. For the bytes 01 02 03, big-endian gives 0x0102
                    // << 8 + 0x03 = 0x010203, and little-endian gives 0x0201 + (0x03 << 16) =
                    // 0x030201.
                    if (isLittleEndian)
                    {
                        packetOffset = dataReader.Read<ushort>();
                        packetOffset += dataReader.Read<byte>() << 16;
                    }
                    else
                    {
                        packetOffset = dataReader.Read<ushort>() << 8;
                        packetOffset += dataReader.Read<byte>();
                    }
                }

                // The packet contains channel data. Use the data to update values
                if (second >= m_lastSecond)
                {
                    // Only packets whose second is not older than m_lastSecond get here; any
                    // packet for an earlier second is dropped. The first packet always passes
                    // because m_lastSecond starts at int.MinValue.
                    bool startNewBlocks = false;
                    bool packetAlreadyReceived = false;

                    // Handle new second
                    //
                    if (second != m_lastSecond)
                    {
                        // Set up first second, in case some of the following variables are going to be based on it
                        if (m_firstSecond == int.MinValue)
                        {
                            m_firstSecond = second;
                        }

                        // We have a new second.
                        startNewBlocks = false;

                        // The first packet records full receipt and starts new blocks, because
                        // there is no previous second to measure against.
                        if (m_firstChannelPacket)
                        {
                            m_firstChannelPacket = false;
                            // As this is the first packet, we'll have to start some new blocks
                            startNewBlocks = true;

                            createLogFileRequired = Outing.LoggingMode != LoggingMode.None;

                            Outing.UpdateStatistics(second, 1.0);
                            m_radioStatistics.UpdateStatistics(second, 1.0);
                        }
                        else
                        {
                            // This is not the first packet
                            //

                            // Skip the remaining data of the previous second
                            //
                            while (m_nextSampleOffset < m_channelBytesPerSecond)
                            {
                                // Each sample that was never received for the previous second is
                                // skipped, so that every channel stays aligned with the tick
                                // order.
                                m_tickTable.Current.SkipValue();
                                m_nextSampleOffset += m_tickTable.Current.SampleSize;
                                m_tickTable.MoveNext();
                            }

                            double packetReceipt;
                            // The first second is counted as complete because reception may have
                            // started part-way through it.
                            if (m_lastSecond != int.MinValue && m_lastSecond != m_firstSecond)
                            {
                                // This is the fraction of the previous second's expected bytes
                                // that were decoded; for example, 18 of 24 bytes gives 0.75.
                                packetReceipt = ((double)m_bytesReceivedThisSecond / m_channelBytesPerSecond);
                            }
                            else
                            {
                                packetReceipt = 1;
                            }

                            Outing.UpdateStatistics(second, packetReceipt);
                            m_radioStatistics.UpdateStatistics(second, packetReceipt);

                            // Finally, mark any data gaps if necessary
                            //
                            if (0 < second - m_lastSecond - 1)
                            {
                                // There is a data gap. Mark the logfile as discontinuous
                                foreach (TelemetryChannel fc in m_channels.Values)
                                {
                                    // This is reached only when at least one whole second is
                                    // missing. For example, last 100 and now 103 means seconds 101
                                    // and 102 were lost.
                                    fc.MarkAsDiscontinuous();
                                }

                                startNewBlocks = true;
                            }
                        }
                    }

                    if (startNewBlocks)
                    {
                        // We need to ensure that future logging will start new channel blocks

                        foreach (TelemetryChannel teleChan in m_channels.Values)
                        {
                            // New blocks begin at this second, so logged data does not bridge the
                            // gap or the start.
                            teleChan.SetBlockStartTimeInSeconds(second);
                        }
                    }

                    // We need to process the block. Reset pointers to new second, if necessary
                    if (second != m_lastSecond)
                    {
                        // Reset the tick pointers to the first tick of the second
                        m_tickTable.Reset();
                        // These counters all describe one second, so they must be cleared together
                        // with the tick position and the stream.
                        m_nextSampleOffset = 0;
                        m_nextPacketOffset = 0;
                        m_lastSecond = second;
                        m_bytesReceivedThisSecond = 0;

                        // Reset the byte stream for the second
                        m_channelStream.Reset();
                    }
                    else if (packetOffset < m_nextPacketOffset)
                    {
                        // Packet data has already been received - ignore it
                        packetAlreadyReceived = true;
                    }

                    // The stream's unread bytes sit just before m_nextSampleOffset. When that sum
                    // equals packetOffset, the packet continues the previous one exactly;
                    // otherwise data was lost between them.
                    if (!packetAlreadyReceived)
                    {
                        // Add required number of bufferBytes to byte stream
                        // If data is missing from the bytestream, extract it and discard it before extracting the packet
                        //
                        if (m_nextSampleOffset + m_channelStream.Length - m_channelStream.Position != packetOffset)
                        {
                            // Leftover bytes from before the gap can't be joined to this packet,
                            // so they are thrown away.
                            m_channelStream.Reset();

                            // We need to increment the tick table, so that the m_nextSampleOffset calculation is correct
                            while (m_nextSampleOffset < packetOffset)
                            {
                                m_tickTable.Current.SkipValue();
                                m_nextSampleOffset += m_tickTable.Current.SampleSize;
                                m_tickTable.MoveNext();
                            }

                            // Skipping whole samples can pass packetOffset when a sample straddles
                            // it. The overshoot is skipped in the payload: next offset 12 against
                            // packetOffset 10 starts reading at packet byte 7 + 2 = 9.
                            m_channelStream.AddBuffer(packet, s_channelDataPacketHeaderSize + m_nextSampleOffset - packetOffset);
                        }
                        else
                        {
                            // The packet is contiguous, so its whole payload follows any partial
                            // sample left in the stream.
                            m_channelStream.AddBuffer(packet, s_channelDataPacketHeaderSize);
                        }

                        // Now read all the data fields from the packet
                        //
                        var dataReader = new ByteReader(m_channelStream, isLittleEndian);
                        // Only whole samples are extracted. A trailing partial sample stays in the
                        // stream and is completed by the next contiguous packet.
                        int bytesLeftInStream = (int)(m_channelStream.Length - m_channelStream.Position);
                        int sampleByteCount = m_tickTable.Current.SampleSize;
                        while (bytesLeftInStream >= sampleByteCount)
                        {
                            m_tickTable.Current.ExtractValue(dataReader);
                            m_nextSampleOffset += sampleByteCount;
                            bytesLeftInStream -= sampleByteCount;
                            // Only decoded bytes count towards receipt; skipped and duplicate
                            // bytes do not.
                            m_bytesReceivedThisSecond += sampleByteCount;
                            m_tickTable.MoveNext();
                            sampleByteCount = m_tickTable.Current.SampleSize;
                        }

                        // Store information for next packet
                        m_nextPacketOffset = packetOffset + packet.Length - s_channelDataPacketHeaderSize;
                    }
                }
            }

            return createLogFileRequired;
        }

        internal void AddClient(MultiTelemetryChannelClient client)
        {
            TelemetryChannel teleChan;
            // A client for a channel that is not in this table is ignored.
            if (m_channels.TryGetValue(client.ChannelName, out teleChan))
            {
                teleChan.AddClient(client);
            }
        }

        internal void RemoveClient(MultiTelemetryChannelClient client)
        {
            TelemetryChannel teleChan;
            if (m_channels.TryGetValue(client.ChannelName, out teleChan))
            {
                teleChan.RemoveClient(client);
            }
        }

        internal void Update(bool updateLoggedData)
        {
            // Refreshing the time here also brings an idle outing back, because
            // PerformPeriodicTasks then returns true again.
            LastPacketTime = DateTime.UtcNow;

            foreach (TelemetryChannel teleChan in m_channels.Values)
            {
                teleChan.UpdateClients();
            }

            if (updateLoggedData)
            {
                UpdateLogging();
            }
        }

        internal void UpdateLogging()
        {
            foreach (TelemetryChannel teleChan in m_channels.Values)
            {
                teleChan.UpdateLogging();
            }
        }

        internal void ClearChannels()
        {
            m_channels.Clear();
        }

        internal void ResetDataAnalysisIds()
        {
            foreach (TelemetryChannel fc in m_channels.Values)
            {
                fc.ResetDataAnalysisId();
            }
        }
        #endregion Methods
    }
}

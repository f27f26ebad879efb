/*
 * Buffers channel samples and events handed in from other threads and forwards them in batches to
 * a TelemetryProvider writer, but only after that writer has been configured with a
 * TelemetrySetup. AddChannelData and AddEventData append to per-channel lists and an event queue
 * under m_updatesLock, and only while the sender is running, which is between OnStart and OnStop.
 * PrepareWriter marks the writer configured and builds the outing information. ConfigureWriter
 * then builds a fresh setup, fills in groups, channels, events and blobs, and hands it to the
 * writer. OnUpdateData swaps the buffers out and writes them, or pings the writer when nothing
 * arrived. Writer access is serialized on a lock object shared by all senders whose writers have
 * the same Name, and ConfigureWriter takes the outing settings lock before that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Service.Data;
using DordaVio.DataAccess;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using EventData = DordaVio.Toolset.Telemetry.Service.Data.EventData;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Results from sending telemetry into a writer.
    /// </summary>
    internal sealed class TelemetrySender : TelemetryConsumer<TelemetrySetup>
    {
        private readonly TelemetryOuting m_outing;
        private readonly IDeviceCategoryCache m_deviceCategoryCache;

        /// <summary>
        /// Guards m_writer, m_writerConfigured, m_outingInformation and m_setup. It is taken from
        /// s_writerLocks, so senders whose writers share a Name also share this lock and never
        /// write to or configure that writer at the same time.
        /// </summary>
        private readonly object m_writerLock;

        /// <summary>
        /// Maps a writer name to its lock object. Lookup and insertion happen together in the
        /// constructor under s_constructorLock, because Dictionary is not safe for concurrent use.
        /// </summary>
        private static Dictionary<string, object> s_writerLocks = new Dictionary<string, object>();
        private static readonly object s_constructorLock = new object();

        #region Channel Updates

        /// <summary>
        /// One buffered sample: the channel it belongs to, its timestamp, whether it is continuous,
        /// and the boxed value that UpdateData unboxes according to the channel's DataType.
        /// </summary>
        [DebuggerDisplay("{Time} {Channel.Name} {Channel.Interval}")]
        private class ChannelUpdate
        {
            public ITelemetryChannel Channel;
            public long Time;
            public bool Continuous;
            /// <summary>
            /// The boxed runtime type must match the channel's DataType exactly; for example, a U16
            /// channel needs a boxed ushort. UpdateData unboxes with a direct cast, and unboxing to
            /// any other type throws InvalidCastException.
            /// </summary>
            public object Data;
        }

        /// <summary>
        /// Guards m_isRunning, m_channelUpdates and m_eventUpdates. OnUpdateData holds it only
        /// while detaching the buffers, so producers are not blocked while the writer is busy.
        /// </summary>
        private readonly object m_updatesLock = new object();
        /// <summary>
        /// Pending samples keyed by channel name; UpdateData writes each list as one batch.
        /// </summary>
        private readonly Dictionary<string, List<ChannelUpdate>> m_channelUpdates =
            new Dictionary<string, List<ChannelUpdate>>();
        /// <summary>
        /// Not readonly because OnUpdateData replaces the queue with a new one instead of copying
        /// out its contents.
        /// </summary>
        private Queue<EventData> m_eventUpdates = new Queue<EventData>();

        #endregion

        #region Writer Update

        private TelemetryProvider m_writer;
        /// <summary>
        /// Set by PrepareWriter once the PC private data has been extracted, and cleared by OnStop
        /// and Dispose. While it is false, OnUpdateData writes nothing.
        /// </summary>
        private bool m_writerConfigured;
        private OutingInformation m_outingInformation;
        private TelemetrySetup m_setup;
        private bool m_isRunning;

        #endregion

        #region Constructor
        /// <summary>
        /// Throws ArgumentNullException for a null deviceCategoryCache. It obtains the shared lock
        /// for writer.Name and subscribes to two writer events, which Dispose removes again.
        /// </summary>
        internal TelemetrySender(TelemetryOuting outing, TelemetryProvider writer,
            PCPrivateDataSetCache pcPrivateDataSetCache,
            IDeviceCategoryCache deviceCategoryCache,
            IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions, int serialNumber, OutingNumber outingNumber,
            BitField[] receptionStatusBitFields, Action<LoggingStatus> updateLoggingStatus,
            DeviceOffloadProperties offloadProperties = null,
            DeviceInformation deviceInfo = null)
            : base("Telemetry Sender", outing, pcPrivateDataSetCache, channelDatabase, offloadOptions, outingNumber, receptionStatusBitFields, updateLoggingStatus, false)
        {
            if (deviceCategoryCache == null)
                throw new ArgumentNullException("deviceCategoryCache");

            m_outing = outing;
            m_deviceCategoryCache = deviceCategoryCache;

            SerialNumber = serialNumber;
            OffloadProperties = offloadProperties;
            DeviceInformation = deviceInfo;


            m_writer = writer;
            // Two senders constructed concurrently for the same writer name end up with the same
            // lock object, because the TryGetValue-then-Add step runs atomically under this lock.
            lock (s_constructorLock)
            {
                if (!s_writerLocks.TryGetValue(writer.Name, out m_writerLock))
                {
                    m_writerLock = new object();
                    s_writerLocks.Add(writer.Name, m_writerLock);
                }
            }
            // Both handlers reset the outing's data-analysis IDs. UpdateData looks an ID up again
            // in m_writer.ChannelIds whenever a channel's ID is ushort.MaxValue.
            m_writer.ChannelIdsChanged += m_writer_ChannelIdsChanged;
            m_writer.RequestedChannelsChanged += m_writer_RequestedChannelsChanged;
        }
        #endregion

        #region IDispose

        /// <summary>
        /// Detaches from the writer under m_writerLock, lets the base dispose, and only then
        /// disposes and clears the setup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (m_writerLock)
                {
                    // With the flag cleared, any OnUpdateData call that runs later skips writing.
                    m_writerConfigured = false;
                    if (m_writer != null)
                    {
                        m_writer.ChannelIdsChanged -= m_writer_ChannelIdsChanged;
                        m_writer.RequestedChannelsChanged -= m_writer_RequestedChannelsChanged;
                        m_writer = null;
                        
                    }

                }
                // NameChanged is subscribed in OnOffloadPropertiesChanged. Removing it here stops
                // a later name change from calling ConfigureWriter on this disposed sender.
                if (OffloadProperties != null)
                    OffloadProperties.NameChanged -= OffloadProperties_NameChanged;
            }

            base.Dispose(disposing);
            if (disposing)
            {
                if (m_setup != null)
                {
                    m_setup.Dispose();
                    m_setup = null;
                }
            }
        }

        #endregion

        #region Lifecycle Events

        /// <summary>
        /// Until this flag is set, AddChannelData and AddEventData drop incoming data instead of
        /// buffering it.
        /// </summary>
        protected override void OnStart()
        {
            lock (m_updatesLock)
            {
                m_isRunning = true;
            }
        }

        /// <summary>
        /// Takes m_writerLock first, then m_updatesLock only long enough to detach the pending
        /// buffers, so producers can keep adding while the batch is written. Example: channels A
        /// and B each have samples and two events are queued; both lists go to UpdateData and both
        /// events go to AddEvent in queue order. Ping is sent only when neither samples nor events
        /// were pending.
        /// </summary>
        protected override void OnUpdateData()
        {
            lock (m_writerLock)
            {
                if (m_writerConfigured)
                {
                    // take the content of the available updates and append them to the lists
                    IEnumerable<List<ChannelUpdate>> allChannelUpdates = null;
                    Queue<EventData> eventUpdates = null;
                    lock (m_updatesLock)
                    {
                        if (m_channelUpdates.Any())
                        {
                            // ToList takes the existing list objects before Clear, so new samples
                            // start fresh lists and this batch is not touched by producers.
                            allChannelUpdates = m_channelUpdates.Values.ToList();
                            m_channelUpdates.Clear();
                        }
                        if (m_eventUpdates.Any())
                        {
                            // After the swap, only this call holds the old queue, because
                            // AddEventData enqueues only to m_eventUpdates under m_updatesLock.
                            eventUpdates = m_eventUpdates;
                            m_eventUpdates = new Queue<EventData>();
                        }
                    }

                    if (m_writer != null)
                    {
                        if (allChannelUpdates != null)
                        {
                            foreach (var channelUpdates in allChannelUpdates)
                            {
                                UpdateData(channelUpdates);
                            }
                        }

                        if (eventUpdates != null)
                        {
                            foreach (var eventData in eventUpdates)
                            {
                                m_writer.AddEvent(eventData.Name, eventData.Timestamp, eventData.Message,
                                    eventData.Source, eventData.Priority, eventData.Information, null);
                            }
                        }
                        // Indicate activity to the writer, so that it writes anything it buffers
                        if (allChannelUpdates == null && eventUpdates == null)
                            m_writer.Ping();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the channel's writer ID, then writes the samples in time order and skips any
        /// sample whose time is not greater than the last one written. Example: times 5, 3, 5, 7
        /// sort to 3, 5, 5, 7, with ties ordered by Interval; 3, the first 5 and 7 are written, and
        /// the second 5 is dropped. The list is never empty when called from OnUpdateData, because
        /// AddChannelData creates a list only to add to it.
        /// </summary>
        private void UpdateData(List<ChannelUpdate> channelUpdates)
        {
            // Optimization: only record one update per time, and drop ones that are out-of-sequence

            // Note: All the channel details should have the same channel identifier.
            var channel = channelUpdates.First().Channel;

            // Cache the identifier for the channel
            var id = channel.DataAnalysisId;
            // The channel is from the current radio, so check if we've been given the updated ID
            if (id == ushort.MaxValue && m_writer.ChannelIds != null)
            {
                ushort newId;
                // If the writer has no ID for this name, id stays ushort.MaxValue and the whole
                // batch for this channel is discarded.
                if (m_writer.ChannelIds.TryGetValue(channel.Name, out newId))
                {
                    // Writing the ID back to the channel lets later batches skip this lookup until
                    // the IDs are reset.
                    id = newId;
                    // update channel
                    channel.DataAnalysisId = id;
                }
            }

            if (id != ushort.MaxValue)
            {
                long lastTime = long.MinValue;
                foreach (var channelUpdate in
                    channelUpdates.OrderBy(u => u.Time).ThenBy(u => u.Channel.Interval))
                {
                    if (channelUpdate.Time > lastTime)
                    {
                        // The data type comes from the first update's channel and is used for
                        // every update in the list. A DataType with no case here writes nothing
                        // but still advances lastTime.
                        switch (channel.DataType)
                        {
                            case DataType.U8:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (Byte)channelUpdate.Data);
                                break;
                            case DataType.S8:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (SByte)channelUpdate.Data);
                                break;
                            case DataType.U16:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (UInt16)channelUpdate.Data);
                                break;
                            case DataType.S16:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (Int16)channelUpdate.Data);
                                break;
                            case DataType.U32:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (UInt32)channelUpdate.Data);
                                break;
                            case DataType.S32:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (Int32)channelUpdate.Data);
                                break;
                            case DataType.F32:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (Single)channelUpdate.Data);
                                break;
                            case DataType.F64:
                                m_writer.AddChannelData(id, channelUpdate.Time, channelUpdate.Channel.Interval,
                                    channelUpdate.Continuous, (Double)channelUpdate.Data);
                                break;
                        }
                        lastTime = channelUpdate.Time;
                    }

                }
            }
        }

        protected override void OnIsStaticTestChanged()
        {
        }

        /// <summary>
        /// Discards any samples and events not yet flushed, then marks the writer unconfigured, so
        /// the next successful PrepareWriter rebuilds the setup.
        /// </summary>
        protected override void OnStop()
        {
            lock (m_updatesLock)
            {
                m_isRunning = false;
                m_channelUpdates.Clear();
                m_eventUpdates.Clear();
            }
            lock (m_writerLock)
            {
                if (m_writerConfigured)
                {
                    m_writerConfigured = false;
                }
            }
        }

        #endregion

        #region Task Implementations

        /// <summary>
        /// Returns true when the writer is configured, whether this call or an earlier one
        /// configured it. Only the call that flips m_writerConfigured builds the outing information
        /// and runs ConfigureWriter. If the writer is still unconfigured afterwards, because it is
        /// null or ExtractPCPrivateData failed, the sender stops, reports NoSetup, logs an error
        /// and sets fatalError.
        /// </summary>
        protected override bool PrepareWriter(out bool fatalError)
        {
            fatalError = false;
            bool isConfigured;
            bool configure = false;
            lock (m_writerLock)
            {
                // ExtractPCPrivateData runs only if the other checks pass.
                if (m_writer != null && !m_writerConfigured && ExtractPCPrivateData())
                {
                    m_writerConfigured = true;

                    // The offload properties' category is used only when it is non-empty;
                    // otherwise the cache supplies the default category for the setup-information
                    // metadata.
                    bool hasOffloadProperties = OffloadProperties != null &&
                                                !String.IsNullOrEmpty(OffloadProperties.DeviceCategory);

                    m_outingInformation = new OutingInformation
                    {
                        SessionNumber = m_offloadOptions.Session,
                        Location = m_offloadOptions.Location,
                        DeviceCategory = hasOffloadProperties
                            ? OffloadProperties.DeviceCategory
                            : m_deviceCategoryCache.ObtainDefaultDeviceCategory(SetupInformationDataSet.MetadataName),
                        IsTelemetryOuting = true,
                        OutingCreationTime = DateTime.Now
                    };

                    configure = true;
                }
                // Read while still under the lock, so the value reflects this call's own decision.
                isConfigured = m_writerConfigured;
            }

            // Called outside m_writerLock so the outing settings lock is always taken first.
            if (configure)
                ConfigureWriter();

            if (!isConfigured)
            {
                Stop();
                m_updateStatus(LoggingStatus.NoSetup);
                Log.Add(Severity.Error, m_source, "Setup not present in PC Private cache; {0}",
                    m_setupIdentifier);
                fatalError = true;
            }
            return isConfigured;
        }

        protected sealed override TelemetrySetup Creator
        {
            get { return m_setup; }
        }

        /// <summary>
        /// Rebuilds the setup from scratch on every call and does nothing until PrepareWriter has
        /// created m_outingInformation or after Dispose has cleared the writer. The old setup is
        /// disposed only after the writer has been configured with the new one. Locks are taken as
        /// outing settings lock, then m_writerLock, so callers must not already hold m_writerLock.
        /// </summary>
        private void ConfigureWriter()
        {
            //Should be called in the writer thread
            using (m_outing.ObtainSettingsLock())
            {
                lock (m_writerLock)
                {
                    if (m_writer != null && m_outingInformation != null)
                    {
                        var oldSetup = m_setup;
                        UpdateOutingInformation(m_outingInformation);
                        var setupInformation = m_outingInformation.ToPdsOutingInformation(false);

                        // The setup has to exist before the calls below, because they add groups,
                        // channels, events and blobs to m_setup.
                        m_setup = new TelemetrySetup(setupInformation, IsLittleEndian);
                        SetGroups();
                        AddChannelDefinitions(true);
                        AddEventDefinitions();
                        AddBlobs();
                        AddConstantDefinitions();

                        m_outing.ResetDataAnalysisIds();
                        m_writer.Configure(m_setup);
                        if (oldSetup != null)
                        {
                            oldSetup.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null or empty name or for null or zero-length data. A
        /// blob that arrives while no setup exists is dropped.
        /// </summary>
        protected override void OnAddBlob(string name, Guid type, byte[] data)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (data == null || !data.Any())
                throw new ArgumentNullException("data");
            
            if (m_setup != null)
            {
                m_setup.AddBlob(name, type, data);
            }
        }

        private void AddConstantDefinitions()
        {
            //No constants defined.
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Samples are kept only while the sender is running. They are grouped by channel name, so
        /// two channel objects with the same name share one list and UpdateData uses the first
        /// entry's ID and DataType for all of them.
        /// </summary>
        internal void AddChannelData(ITelemetryChannel channel, long time, bool continuous, object data)
        {
            lock (m_updatesLock)
            {
                if (m_isRunning)
                {
                    // The updates are stored by:
                    //   Grouping by channel name
                    List<ChannelUpdate> updates;
                    if (!m_channelUpdates.TryGetValue(channel.Name, out updates))
                    {
                        updates = new List<ChannelUpdate>();
                        m_channelUpdates[channel.Name] = updates;
                    }

                    var update = new ChannelUpdate() { Channel = channel, Time = time, Continuous = continuous, Data = data };
                    updates.Add(update);
                }
            }
        }

        /// <summary>
        /// Events are kept only while running and are written by OnUpdateData in arrival order.
        /// </summary>
        internal void AddEventData(EventData eventData)
        {
            lock (m_updatesLock)
            {
                if (m_isRunning)
                {
                    m_eventUpdates.Enqueue(eventData);
                }
            }
        }


        /// <summary>
        /// Properties go straight to the writer under m_writerLock and are ignored once Dispose has
        /// cleared the writer.
        /// </summary>
        internal void UpdateProperties(IDictionary<string, string> properties)
        {
            //Don't stop the sender- we'll probably still have stuff to do.
            lock (m_writerLock)
            {
                if (m_writer != null)
                {
                    m_writer.UpdateProperties(properties);
                }
            }
        }

        #endregion

        /// <summary>
        /// A device-information change rebuilds the whole setup, but only once the writer has
        /// already been configured; before that, PrepareWriter does the first configuration.
        /// </summary>
        protected override void OnDeviceInformationChanged(DeviceInformation oldValue, DeviceInformation newValue)
        {
            base.OnDeviceInformationChanged(oldValue, newValue);
            if (m_writerConfigured)
                ConfigureWriter();
        }

        /// <summary>
        /// Moves the NameChanged subscription from the old properties object to the new one.
        /// Setting the properties to null only unsubscribes and does not reconfigure.
        /// </summary>
        protected override void OnOffloadPropertiesChanged(DeviceOffloadProperties oldValue, DeviceOffloadProperties newValue)
        {
            base.OnOffloadPropertiesChanged(oldValue, newValue);
            if (oldValue != null)
                oldValue.NameChanged -= OffloadProperties_NameChanged;
            if (newValue != null)
            {
                newValue.NameChanged += OffloadProperties_NameChanged;
                if (m_writerConfigured)
                    ConfigureWriter();
            }
        }

        private void OffloadProperties_NameChanged(object sender, EventArgs e)
        {
            if (m_writerConfigured)
                ConfigureWriter();
        }

        /// <summary>
        /// Each channel type is added one of two ways: with Quantity.None the user unit string is
        /// passed, otherwise the quantity is passed. Normalized channels also pass the raw type,
        /// gain and offset. m_setup must already be set, as ConfigureWriter does before
        /// AddChannelDefinitions.
        /// </summary>
        protected override void AddChannelDefinition(ChannelInformation channelInfo, ChannelDisplayProperties properties, bool isWatch)
        {
            if (channelInfo == null)
                throw new ArgumentNullException("channelInfo");

            switch (channelInfo.ChannelType)
            {
                case ChannelType.Basic:
                    if (channelInfo.Quantity == Quantity.None)
                    {
                        m_setup.AddBasicChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(),
                            channelInfo.UserUnit, properties, isWatch, channelInfo.Groups);
                    }
                    else
                    {
                        m_setup.AddBasicChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(),
                            channelInfo.Quantity, properties, isWatch, channelInfo.Groups);
                    }
                    break;

                case ChannelType.Normalized:
                    if (channelInfo.Quantity == Quantity.None)
                    {
                        m_setup.AddNormalizedChannel(channelInfo.Name, channelInfo.RawDataType.ToDataAccessDataType(),
                            channelInfo.DataType.ToDataAccessDataType(), channelInfo.UserUnit, channelInfo.NormalizationGain,
                            channelInfo.NormalizationOffset, properties, isWatch, channelInfo.Groups);
                    }
                    else
                    {
                        m_setup.AddNormalizedChannel(channelInfo.Name, channelInfo.RawDataType.ToDataAccessDataType(),
                            channelInfo.DataType.ToDataAccessDataType(), channelInfo.Quantity, channelInfo.NormalizationGain,
                            channelInfo.NormalizationOffset, properties, isWatch, channelInfo.Groups);
                    }
                    break;

                case ChannelType.Math:
                    if (channelInfo.Quantity == Quantity.None)
                    {
                        m_setup.AddMathChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(), channelInfo.UserUnit,
                            channelInfo.Pcode, properties, isWatch, channelInfo.Groups);
                    }
                    else
                    {
                        m_setup.AddMathChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(),
                            channelInfo.Quantity, channelInfo.Pcode, properties, isWatch, channelInfo.Groups);
                    }
                    break;
                // Any other channel type is rejected with an exception.
                default:
                    throw new UnexpectedEnumValueException("ChannelType", (int)channelInfo.ChannelType,
                        typeof(ChannelType));
            }
        }


        /// <summary>
        /// Taking m_writerLock keeps the ID reset from interleaving with a batch being written or a
        /// reconfiguration.
        /// </summary>
        void m_writer_RequestedChannelsChanged(object sender, RequestedChannelsChangedEventArgs e)
        {
            lock (m_writerLock)
            {
                m_outing.ResetDataAnalysisIds();
            }
        }

        void m_writer_ChannelIdsChanged(object sender, EventArgs e)
        {
            lock (m_writerLock)
            {
                m_outing.ResetDataAnalysisIds();
            }
        }
    }
}

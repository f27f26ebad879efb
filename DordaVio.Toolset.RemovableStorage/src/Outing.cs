/*
 * Represents one outing found in a removable storage file and turns its data chunks into a decoded
 * PDS file on the local disk. BeginOffload moves Status to Pending and queues Offload on a static
 * STA scheduler. Offload resolves the setup from the PC private store, DoOffload streams data
 * blocks through a PdsFileDecoder into a temporary file, and MovePdsFile puts that file at its
 * final path. Status, progress, FilePath and IsStaticTest written from the offload thread are
 * queued to the Dispatcher, so their change notifications are raised on the dispatcher thread. The
 * editable trigger properties follow an attached IDevice and the offload options; once the outing
 * is offloaded, each edit is written back into the existing PDS file, and CanUpdateProperties and
 * CanDelete are both derived from Status.
 */
using Qualefen.Chp.Communication.Offload;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using System.Windows.Threading;


namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Keeps one CancellationTokenSource and one Task per offload attempt. Dispose cancels and
    /// waits for the current attempt before it detaches from the settings, options and device
    /// events, so an instance that is dropped without Dispose stays subscribed to those objects.
    /// </summary>
    public sealed class Outing : IOuting, IDisposable, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Static, so every Outing shares this scheduler. It is created with a single STA thread,
        /// so offloads started on several outings run one after another in the order they were
        /// queued, never in parallel.
        /// </summary>
        private static readonly StaTaskScheduler s_staTaskScheduler = new StaTaskScheduler(1);
        /// <summary>
        /// Each property's event argument object is built once and reused for every notification of
        /// that property, so no allocation happens per change.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_offloadProgressChangedEventArgs =
            new PropertyChangedEventArgs(nameof(OffloadProgress));
        private static readonly PropertyChangedEventArgs s_statusChangedEventArgs =
            new PropertyChangedEventArgs(nameof(Status));
        private static readonly PropertyChangedEventArgs s_isMarkedForDeletionPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(IsMarkedForDeletion));
        private static readonly PropertyChangedEventArgs s_filePathPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(FilePath));
        private static readonly PropertyChangedEventArgs s_idPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(Id));
        private static readonly PropertyChangedEventArgs s_shortCommentChangedEventArgs =
            new PropertyChangedEventArgs(nameof(ShortComment));
        private static readonly PropertyChangedEventArgs s_longCommentChangedEventArgs =
            new PropertyChangedEventArgs(nameof(LongComment));
        private static readonly PropertyChangedEventArgs s_userCommentChangedEventArgs =
            new PropertyChangedEventArgs(nameof(UserComment));
        private static readonly PropertyChangedEventArgs s_locationPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(Location));
        private static readonly PropertyChangedEventArgs s_namePropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(Name));
        private static readonly PropertyChangedEventArgs s_isShortPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(IsShort));
        private static readonly PropertyChangedEventArgs s_isStaticTestPropertyChangedEventArgs =
            new PropertyChangedEventArgs(nameof(IsStaticTest));
        private readonly Dispatcher m_dispatcher;
        private readonly OutingRecordChunk m_outingRecordChunk;
        /// <summary>
        /// Together with m_firstDataChunkId, this is an inclusive range of chunk ids holding this
        /// outing's data in the storage file. Both bounds feed the Size calculation and the
        /// OutingData reader in DoOffload.
        /// </summary>
        private readonly ulong m_firstDataChunkId;
        private readonly ulong m_lastDataChunkId;
        private readonly LoggerInfo m_logger;
        private readonly RemovableStorageFile m_file;
        private readonly OffloadOptions m_options;
        private readonly IOffloadSettings m_settings;
        /// <summary>
        /// Derived once from the LoggerType. It is passed to the decoder and to the settings when
        /// the offload file path is chosen.
        /// </summary>
        private readonly bool m_isScrutineering;

        /// <summary>
        /// Replaced on each accepted BeginOffload and null until the first one. CancelOffload
        /// signals it, and the offload thread reads this field at each check instead of keeping a
        /// captured copy.
        /// </summary>
        private CancellationTokenSource m_cancellationSource;
        /// <summary>
        /// An outing starts Available, so it is editable and can be offloaded. It is deletable too
        /// unless its record chunk is already flagged.
        /// </summary>
        private OutingStatusInformation m_status = new OutingStatusInformation(OutingOffloadState.Available);
        private string m_filePath = String.Empty;
        private int m_offloadProgress;
        private IDevice m_device;
        /// <summary>
        /// A new Task is created for each offload attempt. Dispose waits on it and then disposes
        /// it.
        /// </summary>
        private Task m_offloadTask;
        /// <summary>
        /// Set by BeginOffload and cleared at the end of Offload. A null or empty value makes
        /// Offload ask the settings for the target path.
        /// </summary>
        private string m_pendingFilePath;
        private string m_id;
        private string m_name;
        private string m_location;
        private string m_shortComment;
        private string m_longComment;
        private string m_userComment;
        private bool m_isStaticTest;
        private bool m_isShort;
        private bool m_isDisposed;
        private bool m_canDelete;

        private const string s_source = "RemovableStorageOuting";
        /// <summary>
        /// Static and created on first use by UpdateOffloadedProperties. One creator is then shared
        /// by all outings when they rewrite outing information in existing PDS files.
        /// </summary>
        private static PdsFileCreator s_pdsCreator;

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes to settings and options events, so the outing stays reachable from those
        /// objects until Dispose unsubscribes. Id and Location are assigned through their public
        /// setters. Status is still Available at that point, so UpdateOffloadedProperties writes
        /// nothing during construction.
        /// </summary>
        internal Outing(
            OutingRecordChunk outingRecordChunk,
            ulong firstDataChunkId,
            ulong lastDataChunkId,
            TimeSpan duration,
            LoggerInfo logger,
            RemovableStorageFile file,
            OffloadOptions offloadOptions,
            IOffloadSettings offloadSettings,
            LoggerType loggerType,
            Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
            m_outingRecordChunk = outingRecordChunk;
            m_firstDataChunkId = firstDataChunkId;
            m_lastDataChunkId = lastDataChunkId;
            m_logger = logger;
            m_file = file;
            m_options = offloadOptions;
            m_settings = offloadSettings;
            m_isScrutineering = loggerType == LoggerType.Scrutineering;
            
            // The chunk count is (last − first + 1) and is multiplied by the chunk size. For
            // example, first 10, last 14 and ChunkSize 512 give 5 × 512 = 2560 bytes. The ids are
            // cast to long before subtracting, so the arithmetic is done in signed 64-bit values.
            Size = (((long)lastDataChunkId - (long)firstDataChunkId) + 1L) * outingRecordChunk.ChunkSize;
            Duration = duration;
            // Computed here from the current threshold. It is recomputed whenever the settings
            // raise ShortOutingDurationChanged.
            IsShort = m_settings.IsShortOuting(duration);
            Location = m_options.Location;
            // This formatted device name and serial number is only the initial Id. It is replaced
            // by the device's own Id once a device is attached while properties are editable.
            Id = String.Format(CultureInfo.CurrentCulture,
                RemovableStorageResources.DeviceIdFormat,
                outingRecordChunk.DeviceName,
                outingRecordChunk.SerialNumber);

            m_settings.ShortOutingDurationChanged += m_settings_ShortOutingDurationChanged;
            m_options.LocationChanged += m_options_LocationChanged;
            // Gives CanDelete its first value from the initial Available state and the chunk's
            // deletion flag. Later, the Status setter keeps it up to date.
            UpdateCanDelete();
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            // ReSharper disable once GCSuppressFinalizeForTypeWithoutDestructor
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "m_cancellationSource",
            Justification = "This is a false positive")]
        private void Dispose(bool disposing)
        {
            // m_isDisposed is set before any other step. Callbacks the setters have already queued
            // on the dispatcher then drop their value, and a second Dispose call does nothing.
            if (disposing && !m_isDisposed)
            {
                m_isDisposed = true;

                // Cancelling before the Wait below lets the read loop in DoOffload stop at its
                // next check. Without it, Dispose would block until a full decode finished.
                CancelOffload();

                if (m_settings != null)
                {
                    m_settings.ShortOutingDurationChanged -= m_settings_ShortOutingDurationChanged;
                }

                if (m_options != null)
                {
                    m_options.LocationChanged -= m_options_LocationChanged;
                }

                if (m_offloadTask != null)
                {
                    try
                    {
                        // Blocks the calling thread until the offload task has finished. A
                        // canceled or faulted task surfaces here as an AggregateException, which
                        // is swallowed so that disposal can continue.
                        m_offloadTask.Wait();
                    }
                    catch (AggregateException)
                    {
                        // Ignore aggregate exceptions from canceled tasks.
                    }

                    m_offloadTask.Dispose();
                    m_offloadTask = null;
                }

                m_cancellationSource?.Dispose();
                m_cancellationSource = null;
                // Assigning through the setter, not the field, detaches all five device handlers.
                Device = null;
            }
        }

        #endregion

        #region Public Properties

        public IDevice Device
        {
            get { return m_device; }
            // When the device changes, the handlers on the old device are removed before the new
            // device is subscribed, so only one device drives the trigger properties at a time.
            // Assigning the same reference again does nothing.
            set
            {
                if (m_device != value)
                {
                    // Unsubscribe old device events:
                    if (m_device != null)
                    {
                        m_device.IdChanged -= m_device_IdChanged;
                        m_device.OffloadProperties.NameChanged -= m_device_OffloadProperties_NameChanged;
                        m_device.OffloadProperties.ShortCommentChanged -= m_device_OffloadProperties_ShortCommentChanged;
                        m_device.OffloadProperties.LongCommentChanged -= m_device_OffloadProperties_LongCommentChanged;
                        m_device.OffloadProperties.UserCommentChanged -= m_device_OffloadProperties_UserCommentChanged;
                    }

                    // Store the new device
                    m_device = value;

                    // Add new outings events
                    if (m_device != null)
                    {
                        m_device.IdChanged += m_device_IdChanged;
                        m_device.OffloadProperties.NameChanged += m_device_OffloadProperties_NameChanged;
                        m_device.OffloadProperties.ShortCommentChanged += m_device_OffloadProperties_ShortCommentChanged;
                        m_device.OffloadProperties.LongCommentChanged += m_device_OffloadProperties_LongCommentChanged;
                        m_device.OffloadProperties.UserCommentChanged += m_device_OffloadProperties_UserCommentChanged;

                        // The copy is skipped while Pending or Processing, because each setter
                        // would throw NotEditableException in those states. The device change
                        // handlers below apply the same guard.
                        if (CanUpdateProperties)
                        {
                            // Effectively copy trigger properties from device (some formatting might differ, though)
                            Id = m_device.Id;
                            Name = m_device.OffloadProperties.Name;
                            ShortComment = m_device.OffloadProperties.ShortComment;
                            LongComment = m_device.OffloadProperties.LongComment;
                            UserComment = m_device.OffloadProperties.UserComment;
                        }
                    }
                }
            }
        }

        public event EventHandler OffloadCompleted;

        private void OnOffloadCompleted()
        {
            // Raised on the calling thread with no marshalling. When Offload raises it, that
            // thread is the STA scheduler thread, not the dispatcher.
            OffloadCompleted?.Invoke(this, EventArgs.Empty);
        }

        public int OffloadProgress
        {
            get { return m_offloadProgress; }
            private set
            {
                // On the dispatcher thread the value is applied at once. From any other thread the
                // assignment is queued with BeginInvoke and re-enters this setter on the
                // dispatcher, so a read on the offload thread right after the assignment still
                // returns the old value. Status, FilePath and IsStaticTest follow the same
                // pattern.
                if (m_dispatcher.Thread == Thread.CurrentThread)
                {
                    if (value != m_offloadProgress)
                    {
                        m_offloadProgress = value;
                        OnOffloadProgressChanged();
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        // A queued update is dropped if the outing was disposed before the
                        // dispatcher ran it.
                        if (!m_isDisposed)
                        {
                            OffloadProgress = value;
                        }
                    }));
                }
            }
        }

        public event EventHandler OffloadProgressChanged;

        private void OnOffloadProgressChanged()
        {
            // Raises both the generic PropertyChanged and the dedicated OffloadProgressChanged
            // event, in that order.
            OnPropertyChanged(s_offloadProgressChangedEventArgs);
            OffloadProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public string OffloadProgressMessage
        {
            get { return String.Empty; }
        }

        public event EventHandler OffloadProgressMessageChanged;

        private void OnOffloadProgressMessageChanged()
        {
            OffloadProgressMessageChanged?.Invoke(this, EventArgs.Empty);
        }

        public OutingStatusInformation Status
        {
            get { return m_status; }
            private set
            {
                // Because the offload thread sets Status several times, these calls queue one
                // after another at Normal priority, and the dispatcher applies them in that order.
                // Each change that is applied also recalculates CanDelete on the dispatcher
                // thread.
                if (m_dispatcher.Thread == Thread.CurrentThread)
                {
                    if (m_status != value)
                    {
                        m_status = value;
                        OnStatusChanged();
                        UpdateCanDelete();
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        if (!m_isDisposed)
                        {
                            Status = value;
                        }
                    }));
                }
            }
        }

        public event EventHandler StatusChanged;

        private void OnStatusChanged()
        {
            OnPropertyChanged(s_statusChangedEventArgs);
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public string FilePath
        {
            get { return m_filePath; }
            private set
            {
                if (m_dispatcher.Thread == Thread.CurrentThread)
                {
                    if (m_filePath != value)
                    {
                        m_filePath = value;
                        OnFilePathChanged();
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        if (!m_isDisposed)
                        {
                            FilePath = value;
                        }
                    }));
                }
            }
        }

        public event EventHandler FilePathChanged;
        private void OnFilePathChanged()
        {
            OnPropertyChanged(s_filePathPropertyChangedEventArgs);
            FilePathChanged?.Invoke(this, EventArgs.Empty);
        }

        public string DeviceName => m_outingRecordChunk.DeviceName;

        public int SerialNumber => (int) m_outingRecordChunk.SerialNumber;

        public long Size { get; }

        public string Id
        {
            get { return m_id; }
            set
            {
                // The guard runs before the equality test, so while Pending or Processing even
                // assigning the current value throws. The other editable string properties behave
                // the same way.
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }

                if (m_id != value)
                {
                    m_id = value;
                    OnPropertyChanged(s_idPropertyChangedEventArgs);

                    // Writes the new value into the PDS file, but only when the outing is already
                    // offloaded and FilePath is set. In the Available and Error states nothing is
                    // written.
                    UpdateOffloadedProperties();
                }
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }     

                if (m_name != value)
                {
                    m_name = value;
                    OnPropertyChanged(s_namePropertyChangedEventArgs);

                    UpdateOffloadedProperties();

                    // Append entered names to options list: 
                    if (!String.IsNullOrWhiteSpace(value) &&
                        !m_options.Names.Contains(value))
                    {
                        // Null, empty and whitespace names are not added, and neither are names
                        // already in the list. Each name entered is therefore added to the options
                        // list once.
                        m_options.Names.Add(value);
                    }
                }
            }
        }

        public string ShortComment
        {
            get { return m_shortComment; }
            set
            {
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }

                if (m_shortComment != value)
                {
                    m_shortComment = value;
                    OnPropertyChanged(s_shortCommentChangedEventArgs);
                    UpdateOffloadedProperties();
                }
            }
        }

        public string LongComment
        {
            get { return m_longComment; }
            set
            {
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }

                if (m_longComment != value)
                {
                    m_longComment = value;
                    OnPropertyChanged(s_longCommentChangedEventArgs);
                    UpdateOffloadedProperties();
                }
            }
        }

        public string UserComment
        {
            get { return m_userComment; }
            set
            {
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }

                if (m_userComment != value)
                {
                    m_userComment = value;
                    OnPropertyChanged(s_userCommentChangedEventArgs);
                    UpdateOffloadedProperties();
                }
            }
        }

        public string Location
        {
            get { return m_location; }
            set
            {
                if (!CanUpdateProperties)
                {
                    throw new NotEditableException("Offload is in progress");
                }

                if (m_location != value)
                {
                    m_location = value;
                    OnPropertyChanged(s_locationPropertyChangedEventArgs);
                    UpdateOffloadedProperties();
                }
            }
        }

        public int OutingNumber => (int) m_outingRecordChunk.OutingInfo.OutingNumber;

        public DateTime StartTime
        {
            get
            {
                // CreationTime is a count of seconds added to Time.UnixEpoch. For example, 3600
                // gives a time one hour after that epoch.
                return Time.UnixEpoch.AddSeconds(m_outingRecordChunk.OutingInfo.CreationTime);
            }
        }

        public event EventHandler DurationChanged;

        /// <summary>
        /// Assigned only in the constructor. It drives IsShort and sets the end of the event time
        /// window in DoOffload.
        /// </summary>
        public TimeSpan Duration { get; private set; }

        private void OnDurationChanged()
        {
            DurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike Status or FilePath, this setter does not marshal to the dispatcher. The
        /// notification is raised on whichever thread assigns the value, including the thread that
        /// raises the settings event.
        /// </summary>
        public bool IsShort
        {
            get { return m_isShort; }
            private set
            {
                if (m_isShort != value)
                {
                    m_isShort = value;
                    OnPropertyChanged(s_isShortPropertyChangedEventArgs);
                }
            }
        }

        public bool IsStaticTest
        {
            get { return m_isStaticTest; }
            private set
            {
                if (m_dispatcher.Thread == Thread.CurrentThread)
                {
                    if (m_isStaticTest != value)
                    {
                        m_isStaticTest = value;
                        OnPropertyChanged(s_isStaticTestPropertyChangedEventArgs);
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            IsStaticTest = value;
                        }
                    }));
                }
            }
        }

        public event EventHandler IsMarkedForDeletionChanged;

        /// <summary>
        /// Read straight from the record chunk flags. It becomes true once MarkForDeletion has
        /// flagged the chunk.
        /// </summary>
        public bool IsMarkedForDeletion =>
            m_outingRecordChunk.Flags.HasFlag(OutingFlags.MarkedForDeletion);

        private void OnIsMarkedForDeletionChanged()
        {
            IsMarkedForDeletionChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<ISynchronizedLogger> SecondaryLoggers => Enumerable.Empty<ISynchronizedLogger>();

        public bool IsActive { get; }

        public event EventHandler IsActiveChanged;

        private void OnIsActiveChanged()
        {
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises only CanDeleteChanged, not PropertyChanged, and only when the value actually
        /// changes. UpdateCanDelete is the setter's caller in this class.
        /// </summary>
        public bool CanDelete
        {
            get => m_canDelete;
            set
            {
                if (value != m_canDelete)
                {
                    m_canDelete = value;
                    OnCanDeleteChanged();
                }
            }
        }

        public event EventHandler CanDeleteChanged;

        private void OnCanDeleteChanged()
        {
            CanDeleteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// False only in Pending and Processing. Every other known state allows edits, and a value
        /// outside the enum throws UnexpectedEnumValueException.
        /// </summary>
        public bool CanUpdateProperties
        {
            get
            {
                bool result = true;
                if (Status != null)
                {
                    switch (Status.State)
                    {
                        case OutingOffloadState.Available:
                        case OutingOffloadState.OffloadedWithWarning:
                        case OutingOffloadState.OffloadedNoLongerAvailable:
                        case OutingOffloadState.Error:
                        case OutingOffloadState.Offloaded:
                            break;
                        case OutingOffloadState.Processing:
                        case OutingOffloadState.Pending:
                            result = false;
                            break;
                        default:
                            throw new UnexpectedEnumValueException("State", (int) Status.State, typeof(OutingOffloadState));
                    }
                }

                return result;
            }
        }

        public static bool IsCombined => false;

        #endregion Public Properties

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods

        public IEnumerable<ISynchronizedLogger> CheckForMissingSecondaryLoggers()
        {
            return Enumerable.Empty<ISynchronizedLogger>();
        }

        public void BeginOffload()
        {
            // A null path leaves the choice of target file to the settings when the decode
            // finishes.
            BeginOffload(null);
        }

        public void BeginOffload(string filePath)
        {
            // Only Available and Error start an offload. Every other state ignores
            // the call without a message.
            switch (Status.State)
            {
                case OutingOffloadState.Available:
                case OutingOffloadState.Error:
                    // Progress is reset before the state moves to Pending, so a new attempt does
                    // not show the last attempt's 100.
                    OffloadProgress = 0;
                    // When called on the dispatcher thread, Pending takes effect at once.
                    // CanUpdateProperties and CanDelete then become false while the task waits in
                    // the scheduler queue.
                    Status = new OutingStatusInformation(OutingOffloadState.Pending);

                    // Previous task should already be complete:
                    m_offloadTask?.Dispose();
                    // The previous source is disposed before a new one is created. Offload and
                    // DoOffload read m_cancellationSource each time, so they use the current
                    // source.
                    m_cancellationSource?.Dispose();
                    m_pendingFilePath = filePath;
                    m_cancellationSource = new CancellationTokenSource();

                    // Use an StaTask to enable StaThreadAware components:
                    m_offloadTask = new Task(Offload);
                    // Starts the task on the shared STA scheduler. If another outing is already
                    // offloading, this task waits behind it.
                    m_offloadTask.Start(s_staTaskScheduler);
                    break;

                case OutingOffloadState.Processing:
                case OutingOffloadState.Pending:
                case OutingOffloadState.OffloadedWithWarning:
                case OutingOffloadState.OffloadedNoLongerAvailable:
                case OutingOffloadState.Offloaded:
                    break;
                default:
                    throw new UnexpectedEnumValueException("State", (int) Status.State, typeof(OutingOffloadState));
            }
        }

        /// <summary>
        /// Runs on the STA scheduler thread. Each handled path ends by setting Status, then
        /// clearing the pending path, pushing progress to 100 and raising OffloadCompleted.
        /// Exceptions other than the three caught types leave Offload before those last steps and
        /// fault the task.
        /// </summary>
        private void Offload()
        {
            Guid setupId = m_outingRecordChunk.OutingInfo.SetupGuid;

            try
            {
                // A missing store, an invalid setup dataset and a null setup stream all end as
                // InvalidDataError.
                IDataSetStore pcPrivateStore = m_settings.GetPCPrivateStore(setupId);
                if (pcPrivateStore != null)
                {
                    // Get setup and data chunks
                    var setupInformationDataSet = new SetupInformationDataSet(pcPrivateStore);
                    if (setupInformationDataSet.IsValid)
                    {
                        // The storage file's metadata key name is used only when two things hold:
                        // the setup says its metafile name depends on the device name, and this
                        // storage file has a key for the setup id. Otherwise the dataset's own
                        // MetafileName is used.
                        string metafileName = (setupInformationDataSet.MetafileNameIsUsingDeviceName &&
                                               m_file.SetupIdToMetadataKey.TryGetValue(setupId, out MetadataKey key)) ?
                                                        key.MetafileName : setupInformationDataSet.MetafileName;

                        // The device category is null when no device is attached, and that null is
                        // passed on as it is.
                        OutingInformation outingInfo =
                            m_settings.GenerateOutingInfo(
                                this,
                                m_outingRecordChunk,
                                pcPrivateStore,
                                Device?.OffloadProperties.DeviceCategory,
                                setupInformationDataSet.MetadataName);
                        // The new file takes the creation time as UTC. Later edits pass
                        // it as local time.
                        PdsOutingInformation pdsOutingInformation = outingInfo.ToPdsOutingInformation(true);

                        using (var setup = SetupPackage.CreateStreamFromPCPrivate(
                            metafileName,
                            pcPrivateStore,
                            m_settings.MetadataCache))
                        {
                            if (setup != null)
                            {
                                // Cancellation is checked here, before any file is created. A
                                // cancel that arrives earlier ends with UserCanceled and DoOffload
                                // is never called.
                                if (!m_cancellationSource.IsCancellationRequested)
                                {
                                    // Generate decoded pds file in temporary location
                                    string tempFilePath = Path.GetTempFileName();
                                    // Path.GetTempFileName creates an empty file to reserve a
                                    // unique name. Deleting it leaves a unique path that does not
                                    // yet exist.
                                    File.Delete(tempFilePath); // Must not exist before initial call
                                    // DoOffload returns a single error code. Codes that IsFatal
                                    // rejects go straight into Status. Any other code, including
                                    // None, leads to moving the file.
                                    OutingError decodeResult = DoOffload(tempFilePath,
                                        pcPrivateStore,
                                        setup,
                                        setupInformationDataSet,
                                        pdsOutingInformation);

                                    // Non-fatal results still produce a moved file. They end in
                                    // OffloadedWithWarning carrying the error instead of Offloaded.
                                    if (decodeResult.IsFatal() == false)
                                    {
                                        // generate the final filepath and move from temporary location
                                        outingInfo =
                                            OutingInformation
                                                .CreateFromPdsOutingInformation(pdsOutingInformation);
                                        // The outing information is rebuilt from the PDS
                                        // information that was handed to the decoder, not reused
                                        // from earlier, and is flagged as a remote offload before
                                        // the file path is derived from it.
                                        outingInfo.IsRemoteOffload = true;

                                        // An explicit path given to BeginOffload takes precedence.
                                        // Otherwise the settings build the path from the outing
                                        // information and the scrutineering flag.
                                        string filePath = String.IsNullOrEmpty(m_pendingFilePath) ?
                                                m_settings.GetOffloadFilePath(outingInfo, m_isScrutineering) :
                                                m_pendingFilePath;

                                        Log.Add(Severity.Information, s_source,
                                            "Moving file from: {0} to: {1}", tempFilePath, filePath);

                                        // If the move fails, MovePdsFile has already set an error
                                        // status, and Offload leaves it. FilePath, IsStaticTest
                                        // and the deletion flag then stay unchanged.
                                        if (MovePdsFile(tempFilePath, filePath))
                                        {
                                            // Generate VIDS V2 data (if appropriate)
                                            VIDS2InfoGenerator.NewOffload(filePath);

                                            // The static-test flag comes from the PDS information
                                            // after decoding, and it is published only once the
                                            // file is in place.
                                            IsStaticTest = pdsOutingInformation.StaticTest;

                                            FilePath = filePath;

                                            // On this path the outing is flagged for deletion only
                                            // after its decoded file has been moved into place.
                                            if (m_options.DeleteOutingsOnOffload)
                                            {
                                                MarkForDeletion();
                                            }

                                            // Only show success if file fully decoded:
                                            if (decodeResult == OutingError.None)
                                            {
                                                // Only a decode result of exactly None reaches
                                                // Offloaded. From that state, edits are written back
                                                // to the file named by FilePath.
                                                Status = new OutingStatusInformation(OutingOffloadState.Offloaded);
                                            }
                                            else
                                            {
                                                Status = new OutingStatusInformation(
                                                    OutingOffloadState.OffloadedWithWarning, decodeResult);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A fatal decode result becomes the status directly. No
                                        // file is moved and FilePath keeps its previous value.
                                        Status = new OutingStatusInformation(decodeResult);
                                    }
                                }
                                else
                                {
                                    Log.Add(Severity.Warning, s_source,
                                        "Offload cancelled by user");
                                    // The state here comes from the OutingStatusInformation
                                    // constructor that takes only an error code. The same
                                    // constructor is used for the fatal-result and file-move
                                    // failures.
                                    Status = new OutingStatusInformation(OutingError.UserCanceled);
                                }
                            }
                            else
                            {
                                // A null setup stream is reported as invalid data, the same as a
                                // missing store or an invalid setup dataset.
                                Status = new OutingStatusInformation(
                                    OutingOffloadState.Error, OutingError.InvalidDataError);
                            }
                        }
                    }
                    else
                    {
                        Status = new OutingStatusInformation(
                            OutingOffloadState.Error, OutingError.InvalidDataError);
                    }
                }
                else
                {
                    Status = new OutingStatusInformation(
                        OutingOffloadState.Error, OutingError.InvalidDataError);
                }
            }
            catch (UnexpectedEnumValueException ex)
            {
                // This also catches the exception DoOffload throws for a data block type it does
                // not know.
                Log.Add(Severity.Fatal, s_source,
                    "Unexpected data block during offload: {0}", ex.Message);
                Status = new OutingStatusInformation(OutingOffloadState.Error, OutingError.OffloadError);
            }
            catch (DataAccessException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "DataAccessException during offload: {0}", ex.Message);
                Status = new OutingStatusInformation(OutingOffloadState.Error, OutingError.DataAccessException);
            }
            catch (IOException)
            {
                // Failure to read or write the device:
                Status = new OutingStatusInformation(OutingOffloadState.Error, OutingError.DeviceFileReadError);
            }

            // Runs after success and after each caught failure, so a later BeginOffload() with no
            // path does not reuse this path.
            m_pendingFilePath = null;
            // Progress is forced to 100 whatever the outcome, including errors and cancellation.
            // Like every other setter call from this thread, it is queued to the dispatcher.
            OffloadProgress = 100;

            // Handlers run on the offload thread. The Status, FilePath and progress values set
            // above are queued to the dispatcher, so they may not yet be visible when the handlers
            // run.
            OnOffloadCompleted();
        }
        
        /// <summary>
        /// Decodes the outing's blocks into a new PDS file at filePath. A channel or event error is
        /// recorded in the result and reading continues. An unknown block type throws, and a
        /// cancellation overrides the result with UserCanceled.
        /// </summary>
        private OutingError DoOffload(
            string filePath,
            IDataSetStore pcPrivateStore,
            Stream setup,
            SetupInformationDataSet setupInfo,
            PdsOutingInformation outingInfo)
        {
            var result = OutingError.None;

            // Entering Processing keeps properties read-only until Offload sets a final state.
            Status = new OutingStatusInformation(OutingOffloadState.Processing);

            // Each offload uses its own creator and decoder. Both are disposed by the using
            // blocks, even when an unknown block type throws.
            using (var pdsFileCreator = new PdsFileCreator())
            {
                using (PdsFileDecoder decoder = new PdsFileDecoder(
                    pdsFileCreator, m_settings.ChannelDatabase, m_isScrutineering, setupInfo.IsLittleEndian))
                {
                    // The logger device is registered with the decoder before the file is created
                    // and before any channel data is added.
                    decoder.AddLoggerDevice(outingInfo.ID, this, pcPrivateStore, setup, null);

                    decoder.CreateFile(filePath, outingInfo);

                    // Determine offload limits
                    DateTime startTime = outingInfo.OutingCreationTimeUtc;
                    // The event window runs from the UTC creation time to that time plus Duration.
                    // For example, a start of 10:00:00 and a Duration of 45 minutes give an end
                    // time of 10:45:00, and both bounds go to AddEvents.
                    DateTime endTime = startTime + Duration;

                    // OutingData reads chunks in the inclusive first-to-last range from the
                    // storage file. Its progress callback goes through the OffloadProgress setter,
                    // which queues each value to the dispatcher.
                    using (var outingData = new OutingData(
                        m_file.FilePath,
                        m_outingRecordChunk,
                        m_firstDataChunkId,
                        m_lastDataChunkId,
                        m_logger,
                        progress => { OffloadProgress = progress; },
                        m_cancellationSource))
                    {
                        DataBlock dataBlock;
                        // The loop stops when the reader returns null or when cancellation is
                        // requested. Cancellation is tested only after a block has been handled.
                        do
                        {
                            // Blocking call to read next data block:
                            dataBlock = outingData.WaitForNextDataBlock();
                            if (dataBlock != null)
                            {
                                switch (dataBlock.BlockType)
                                {
                                    case DataBlockType.Channels:
                                        try
                                        {
                                            // After a channel error the loop carries on reading.
                                            // The result holds the latest error code seen, and
                                            // nothing resets it to None.
                                            decoder.AddChannelData(this, dataBlock.LoggerNumber, dataBlock.GetData());
                                        }
                                        catch (CorruptChannelOffloadDataAccessException cocdae)
                                        {
                                            var sb = new System.Text.StringBuilder("Data corruption detected while decoding channel block. ");
                                            sb.AppendFormat(
                                                CultureInfo.InvariantCulture,
                                                "Start time: {0}, First error time: {1}, Estimated end time {2}. ",
                                                cocdae.StartTime,
                                                cocdae.FirstErrorTime,
                                                cocdae.EstimatedEndTime);
                                            sb.AppendFormat(
                                                CultureInfo.InvariantCulture,
                                                "Message: '{0}'.",
                                                cocdae.Message);

                                            Log.Add(
                                                Severity.Error,
                                                s_source,  
                                                sb.ToString());

                                            // Stop decoding the outing
                                            result = OutingError.InvalidChannelData;
                                        }
                                        catch (DataAccessException ex)
                                        {
                                            Log.Add(Severity.Fatal, s_source, 
                                                "DataAccessException decoding channel data block: {0}", ex.Message);

                                            // Stop decoding the outing
                                            result = OutingError.OffloadError;
                                        }
                                        break;
                                    case DataBlockType.Events:
                                        // AddEvents receives the cancellation wait handle so it
                                        // can stop early, and its progress reports are discarded.
                                        // A false return records MissingOrCorruptEventFile; a true
                                        // return with partial decoding records
                                        // NotAllEventMessagesDecoded.
                                        if (decoder.AddEvents(
                                            this,
                                            dataBlock.GetData(),
                                            startTime, endTime,
                                            m_cancellationSource.Token.WaitHandle,
                                            progress => { },
                                            out bool eventsPartiallyDecoded))
                                        {
                                            if (eventsPartiallyDecoded)
                                            {
                                                result = OutingError.NotAllEventMessagesDecoded;
                                                Log.Add(Severity.Error, s_source,
                                                        "Some events failed to decode correctly.");
                                            }
                                        }
                                        else
                                        {
                                            // decode failure
                                            Log.Add(Severity.Fatal, s_source, "Failed to decode event data block");
                                            result = OutingError.MissingOrCorruptEventFile;
                                        }

                                        break;
                                    default:
                                        // This exception is not caught here. It leaves DoOffload,
                                        // the using blocks dispose the reader, decoder and
                                        // creator, and Offload turns it into OffloadError.
                                        throw new UnexpectedEnumValueException(
                                            nameof(dataBlock.BlockType), (int) dataBlock.BlockType, typeof(DataBlockType));
                                }
                            }
                        } while (dataBlock != null && m_cancellationSource.IsCancellationRequested == false);
                    }

                    // FinishedAddingData is skipped on cancellation, and UserCanceled replaces any
                    // earlier decode error.
                    if (!m_cancellationSource.IsCancellationRequested)
                    {
                        // The decoder is told the data is complete only when no cancellation was
                        // requested.
                        decoder.FinishedAddingData();
                    }
                    else
                    {
                        Log.Add(Severity.Warning, s_source, "Offload cancelled by user");
                        result = OutingError.UserCanceled;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the flag in memory and writes the record chunk back to the storage file before
        /// raising the notification. With a null chunk, or a chunk that is already flagged, nothing
        /// is written.
        /// </summary>
        public bool MarkForDeletion()
        {
            bool result = false;

            if (m_outingRecordChunk != null)
            {
                // Don't mark for deletion twice.
                if (!m_outingRecordChunk.Flags.HasFlag(OutingFlags.MarkedForDeletion))
                {
                    m_outingRecordChunk.MarkForDeletion();
                    // The flag is set before the chunk is written, so the written chunk carries
                    // it.
                    m_file.WriteChunk(m_outingRecordChunk);
                    // Only PropertyChanged is raised here, not IsMarkedForDeletionChanged. In
                    // Offload, the Status change that follows lets UpdateCanDelete see the flag
                    // and clear CanDelete.
                    OnPropertyChanged(s_isMarkedForDeletionPropertyChangedEventArgs);
                }
                else
                {
                    // Was already marked for deletion?  Not sure how that happened!
                    result = true;
                }
            }

            return result;
        }

        public void CancelOffload()
        {
            // Only sends the signal. The offload thread notices it at its next check: before
            // DoOffload, after each block, or through the wait handle passed to AddEvents. Before
            // the first offload the source is null and the call does nothing.
            m_cancellationSource?.Cancel();
        }

        /// <summary>
        /// Returns true only when File.Move succeeds. Each failure sets a specific error Status,
        /// and the temporary file is removed in either case.
        /// </summary>
        private bool MovePdsFile(string tempFilePath, string filePath)
        {
            bool result = false;

            try
            {
                // When the directory cannot be created, CreateOffloadDirectory has already logged
                // the error and set the matching Status, so nothing more is done here.
                if (CreateOffloadDirectory(Path.GetDirectoryName(filePath)))
                {
                    // Move file from temporary location to the specified path.
                    try
                    {
                        // File.Move does not overwrite. An existing file at the target raises
                        // IOException and becomes DeviceFileReadError.
                        File.Move(tempFilePath, filePath);
                        result = true;
                    }
                    catch (IOException ex)
                    {
                        Log.Add(Severity.Exception, s_source,
                            "IOException moving file: {0}", ex.GetDetailedDescription());
                        Status = new OutingStatusInformation(OutingError.DeviceFileReadError);
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Add(Severity.Exception, s_source,
                            "ArgumentException moving file: {0}", ex.GetDetailedDescription());
                        Status = new OutingStatusInformation(OutingError.PdsValidFileNameFailed);
                    }
                    catch (NotSupportedException ex)
                    {
                        Log.Add(Severity.Exception, s_source,
                            "NotSupportedException moving file: {0}", ex.GetDetailedDescription());
                        Status = new OutingStatusInformation(OutingError.PdsValidFileNameFailed);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Log.Add(Severity.Exception, s_source,
                            "UnauthorizedAccessException moving file: {0}", ex.GetDetailedDescription());
                        Status = new OutingStatusInformation(OutingError.UnauthorizedAccess);
                    }
                }
            }
            catch (PathTooLongException)
            {
                // Handles a PathTooLongException raised outside the inner try, which wraps only
                // File.Move, such as one raised while the directory name is taken from filePath.
                Status = new OutingStatusInformation(OutingError.PathTooLong);
            }

            // Always try to cleanup temporary file:
            try
            {
                // After a successful move, the temporary path no longer exists, and File.Delete on
                // a missing file does not throw. After a failed move, this removes the decoded
                // temporary file.
                File.Delete(tempFilePath);
            }
            catch (ArgumentException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "ArgumentException deleting temp PDS file: {0}", ex.GetDetailedDescription());
            }
            catch (DirectoryNotFoundException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "DirectoryNotFoundException deleting temp PDS file: {0}", ex.GetDetailedDescription());
            }
            catch (IOException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "IOException deleting temp PDS file: {0}", ex.GetDetailedDescription());
            }
            catch (NotSupportedException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "NotSupportedException deleting temp PDS file: {0}", ex.GetDetailedDescription());
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Add(Severity.Fatal, s_source,
                    "UnauthorizedAccessException deleting temp PDS file: {0}", ex.GetDetailedDescription());
            }

            return result;
        }

        /// <summary>
        /// Returns true when the directory already exists or is created. Otherwise it returns false
        /// after logging the error and setting Status.
        /// </summary>
        private bool CreateOffloadDirectory(string directory)
        {
            bool result = true;
            bool isPresent = true;

            if (!Directory.Exists(directory))
            {
                Exception ex = null;

                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (IOException e)
                {
                    ex = e;
                    // An IOException is checked against the drive list. For example, with
                    // directory "E:\Offloads\Car" the path root "E:\" is compared with each
                    // drive's Name; if no drive matches, DriveNotFound is reported instead of
                    // OffloadDirectoryCreationFailed.
                    isPresent = DriveInfo.GetDrives().Any(drive => drive.Name == Path.GetPathRoot(directory));
                }
                catch (UnauthorizedAccessException e)
                {
                    ex = e;
                }
                catch (ArgumentException e)
                {
                    ex = e;
                }
                catch (NotSupportedException e)
                {
                    ex = e;
                }

                if (ex != null)
                {
                    result = false;
                    Log.Add(Severity.Fatal, s_source,
                        "{0} creating Offload Directory: {1}", ex.GetType().Name, ex.Message);

                    // isPresent stays true for any exception except an IOException on a missing
                    // drive, so those failures report OffloadDirectoryCreationFailed.
                    if (isPresent)
                    {
                        Status = new OutingStatusInformation(OutingError.OffloadDirectoryCreationFailed);
                    }
                    else
                    {
                        Status = new OutingStatusInformation(OutingError.DriveNotFound);
                    }
                }
            }

            return result;
        }

        private void m_settings_ShortOutingDurationChanged(object sender, EventArgs e)
        {
            // Recomputed from the stored Duration whenever the threshold in the settings changes,
            // in any offload state.
            IsShort = m_settings.IsShortOuting(Duration);
        }

        private void m_options_LocationChanged(object sender, EventArgs e)
        {
            // The new location from the options is ignored while Pending or Processing, so it does
            // not throw NotEditableException from the setter.
            if (CanUpdateProperties)
            {
                Location = m_options.Location;
            }
        }
        #endregion

        #region Device event handlers

        private void m_device_IdChanged(object sender, EventArgs e)
        {
            // This and the following device handlers copy the device value only while the outing
            // is editable. A change made during an offload is not applied later.
            if (CanUpdateProperties)
            {
                Id = m_device.Id;
            }
        }

        private void m_device_OffloadProperties_NameChanged(object sender, EventArgs e)
        {
            if (CanUpdateProperties)
            {
                Name = m_device.OffloadProperties.Name;
            }
        }

        private void m_device_OffloadProperties_ShortCommentChanged(object sender, EventArgs e)
        {
            if (CanUpdateProperties)
            {
                ShortComment = m_device.OffloadProperties.ShortComment;
            }
        }

        private void m_device_OffloadProperties_LongCommentChanged(object sender, EventArgs e)
        {
            if (CanUpdateProperties)
            {
                LongComment = m_device.OffloadProperties.LongComment;
            }
        }

        private void m_device_OffloadProperties_UserCommentChanged(object sender, EventArgs e)
        {
            if (CanUpdateProperties)
            {
                UserComment = m_device.OffloadProperties.UserComment;
            }
        }

        #endregion Device event handlers

        #region Private Methods

        /// <summary>
        /// Runs after each edit of an editable property. In the offloaded states it writes the
        /// current outing information into the existing PDS file. In Available and Error it does
        /// nothing, and in Pending and Processing it throws.
        /// </summary>
        private void UpdateOffloadedProperties()
        {
            switch (Status.State)
            {
                case OutingOffloadState.Offloaded:
                case OutingOffloadState.OffloadedNoLongerAvailable:
                case OutingOffloadState.OffloadedWithWarning:
                    // With an empty FilePath nothing is written. This is the case when an
                    // offloaded state is applied before the queued FilePath update.
                    if (!String.IsNullOrEmpty(FilePath))
                    {
                        try
                        {
                            // Re-use PDS file creator if possible:
                            if (s_pdsCreator == null)
                            {
                                s_pdsCreator = new PdsFileCreator();
                            }

                            // The PDS file is opened through the shared creator and closed by the
                            // using block once the information has been written.
                            using (PdsFileWriter file = s_pdsCreator.OpenExistingPdsFile(FilePath))
                            {
                                IDataSetStore store =
                                    m_settings.GetPCPrivateStore(m_outingRecordChunk.OutingInfo.SetupGuid);

                                if (store != null)
                                {
                                    string metadataName = String.Empty;
                                    // The metadata name of the attached device's key takes
                                    // precedence. Otherwise it comes from the setup dataset, and
                                    // it stays empty if that dataset is invalid.
                                    if (Device != null && Device.Key != null)
                                    {
                                        // Just to be safe, use the metadata name from the connected device:
                                        metadataName = Device.Key.MetadataName;
                                    }
                                    else
                                    {
                                        SetupInformationDataSet setupInformationDataSet =
                                            new SetupInformationDataSet(store);
                                        if (setupInformationDataSet.IsValid)
                                        {
                                            metadataName = setupInformationDataSet.MetadataName;
                                        }
                                    }

                                    // The creation time is passed as local time here, unlike the UTC
                                    // time written at offload.
                                    PdsOutingInformation pdsInfo =
                                        m_settings.GenerateOutingInfo(
                                            this,
                                            m_outingRecordChunk,
                                            store,
                                            Device?.OffloadProperties.DeviceCategory,
                                            metadataName)
                                            .ToPdsOutingInformation(false);

                                    // The outing information is regenerated from this outing's
                                    // current properties, so the file receives every editable
                                    // value, not just the one that changed.
                                    file.SetOutingInformation(pdsInfo);
                                }
                            }
                        }
                        catch (DataAccessException ex)
                        {
                            // A data access failure is reported through Status and the log instead
                            // of being thrown back to the property setter that started the update.
                            Status = new OutingStatusInformation(OutingError.DataAccessException);
                            Log.Add(Severity.Fatal, s_source,
                                String.Format(CultureInfo.CurrentCulture,
                                    "DataAccessException updating properties on '{0}': {1}",
                                    FilePath, ex.Message));
                        }
                    }

                    break;

                case OutingOffloadState.Processing:
                case OutingOffloadState.Pending:
                    // Mirrors the NotEditableException guard in the setters for the same two
                    // states, with a different exception type.
                    throw new InvalidOperationException(
                        "Properties may not be edited while an outing is being offloaded or an offload is pending.");

                case OutingOffloadState.Available:
                case OutingOffloadState.Error:
                    break;
                default:
                    throw new UnexpectedEnumValueException("State", (int) Status.State, typeof(OutingOffloadState));
            }
        }

        /// <summary>
        /// CanDelete is true only when the chunk is not flagged for deletion and the state is
        /// Available, Error, Offloaded or OffloadedWithWarning. A chunk that is already flagged, or
        /// a null chunk, gives false in any state.
        /// </summary>
        private void UpdateCanDelete()
        {
            bool canDelete = false;
    
            if (m_outingRecordChunk != null &&
                !m_outingRecordChunk.Flags.HasFlag(OutingFlags.MarkedForDeletion))
            {
                var state = Status.State;

                switch (state)
                {
                    case OutingOffloadState.Processing:
                    case OutingOffloadState.Pending:
                    case OutingOffloadState.OffloadedNoLongerAvailable:
                        break;

                    case OutingOffloadState.Available:
                    case OutingOffloadState.OffloadedWithWarning:
                    case OutingOffloadState.Error:
                    case OutingOffloadState.Offloaded:
                        canDelete = true;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(state), (int)state, typeof(OutingOffloadState));
                }
            }

            // Assigned in every case, so CanDeleteChanged fires only when the computed value
            // differs from the current one.
            CanDelete = canDelete;
        }

        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // Raised on the calling thread. For the marshalled properties that is the dispatcher
            // thread, but for IsShort and the editable string properties it is the thread that
            // made the change.
            PropertyChanged?.Invoke(this, args);
        }

        #endregion
    }
}

/*
 * Keeps the outing list of one Ethernet logger and runs its device operations (reading the outing
 * list, reading sync data, deleting, offloading) as jobs on a per-device job queue. A state
 * machine of Idle, Refreshing, Deleting, Offloading and Error decides which requests are accepted.
 * Job Completed and Aborted events are posted to the UI dispatcher, where the matching handler
 * merges results and moves the state back to Idle, or to Error. Refresh either asks for pushed
 * background outing summaries, which arrive through SummaryMessage, or reads the full outing list
 * or sync data from the device. The observable Outings collection is mirrored into a dictionary
 * keyed by outing number. Secondary loggers named in sync data are obtained from the parent device
 * collection and tracked. Initialize must run before any job is queued, because it creates the
 * queue.
 */
namespace DordaVio.Toolset.Ethernet.Offload
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using Qualefen.Chp.Communication;
    using Qualefen.Chp.Communication.Offload;
    using Qualefen.Chp.Communication.Offload.Messages;
    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Components;
    using DordaVio.Toolset.DataSets;
    using DordaVio.Toolset.Offload;

    /// <summary>
    /// Offload service for one EthernetDevice. Most mutating paths either check the dispatcher
    /// thread or post their work to m_dispatcher, so collection and state changes happen on the UI
    /// thread.
    /// </summary>
    internal class OffloadService : IDisposable, IOffloadService
    {
        /// <summary>
        /// Seconds an outing may go without a duration increase before it stops being the active
        /// outing, measured against its LastDurationIncrementUtc; for example a last increase 3 s
        /// before the current summary gives 3 &gt; 2, so ActiveOuting is cleared.
        /// </summary>
        private const int s_activeOutingTimeoutSeconds = 2;
        /// <summary>
        /// Passed to ComponentManager.ObtainFeature in the field initializer below; the IsLicensed
        /// value of the returned feature sets IsScrutineering.
        /// </summary>
        private const int s_scrutineeringFeature = 80;
        /// <summary>
        /// Exposed as Outings. Every change is mirrored into m_outingsByOutingNumber and recomputes
        /// the Can* flags through m_outings_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<IOuting> m_outings = new ObservableCollection<IOuting>();
        /// <summary>
        /// Lookup from outing number to outing, used when merging summaries and outing lists.
        /// Adding a second outing with the same number throws in the collection handler, which
        /// keeps one Outing object per number.
        /// </summary>
        private readonly Dictionary<int, Outing> m_outingsByOutingNumber = new Dictionary<int, Outing>();
        /// <summary>
        /// Background outings that wait for a full outing-list read before BeginOffload is called.
        /// While it is non-empty, Refresh reads the list instead of asking for background data.
        /// </summary>
        private readonly List<Outing> m_pendingBackgroundOutingOffloads = new List<Outing>();
        private readonly string m_source;
        private readonly EthernetDevice m_device;
        /// <summary>
        /// Taken from Application.Current when the instance is created, so a WPF Application must
        /// exist by then. All job callbacks are posted to this dispatcher.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Application.Current.Dispatcher;
        /// <summary>
        /// Null until Initialize succeeds, and set back to null by Dispose.
        /// </summary>
        private OffloadJobQueue m_offloadQueue = null;
        private OffloadOptions m_offloadOptions;
        private OffloadServiceState m_state;
        private bool m_canRefresh = false;
        private bool m_canOffloadAll = false;
        private bool m_canDeleteAll;
        private bool m_canCancelOffloads;
        /// <summary>
        /// Secondary logger devices referenced by sync data. Entries are swapped when the parent
        /// collection replaces a device, and they are removed from that collection on Dispose.
        /// </summary>
        private List<EthernetDevice> m_secondaryLoggers = new List<EthernetDevice>();
        /// <summary>
        /// Starts as Unknown, so the first Refresh requests background outing data.
        /// </summary>
        private BackgroundOutingDataState m_isBackgroundOutingDataSupported = BackgroundOutingDataState.Unknown;
        /// <summary>
        /// Set when Refresh asks for background data, so that the next processed summary also
        /// creates secondary loggers and tries auto-offload. It is then cleared, and later pushed
        /// summaries skip those steps.
        /// </summary>
        private bool m_backgroundDataTriggeredByRefresh = false;
        private BackgroundOutingSummaryMessage m_summaryMessage = null;
        /// <summary>
        /// Evaluated before the constructor body runs. It is disposed and set to null in Dispose.
        /// </summary>
        private IFeature m_scrutineeringFeature = ComponentManager.Instance.ObtainFeature(s_scrutineeringFeature);
        /// <summary>
        /// At most one outing carries IsActive = true; the ActiveOuting setter moves the flag.
        /// </summary>
        private Outing m_activeOuting;
        private bool m_isDisposed;

        /// <summary>
        /// Validates the arguments and subscribes to device, option, collection and device-list
        /// events, all of which Dispose undoes. The job queue is not created here, so Initialize
        /// has to follow before Delete, Refresh or offload requests can queue work.
        /// </summary>
        internal OffloadService(EthernetDevice device, IDataSetStore pcPrivateStore, OffloadOptions offloadOptions)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (pcPrivateStore == null)
            {
                throw new ArgumentNullException(nameof(pcPrivateStore));
            }

            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }

            this.m_device = device;
            this.m_offloadOptions = offloadOptions;
            this.IsScrutineering = this.m_scrutineeringFeature.IsLicensed;
            // Log source text: the device key followed by either "ScrutineeringOffloadService" or
            // "OffloadService".
            this.m_source = string.Format(CultureInfo.InvariantCulture, "{0} {1}", device.Key, this.IsScrutineering == true ? "ScrutineeringOffloadService" : "OffloadService");

            this.PCPrivateStore = pcPrivateStore;
            this.m_device.OffloadProperties.AutoOffloadModeChanged += this.m_device_OffloadProperties_AutomaticOffloadModeChanged;
            this.m_offloadOptions.IsAutoOffloadEnabledChanged += this.m_offloadOptions_IsAutoOffloadEnabledChanged;
            this.m_offloadOptions.ShortOutingThresholdSecondsChanged += this.m_offloadOptions_ShortOutingThresholdSecondsChanged;
            // Subscribed before any outing is added, so the number map never misses an entry.
            this.m_outings.CollectionChanged += m_outings_CollectionChanged;
            this.m_device.ParentService.Devices.CollectionChanged += this.Devices_CollectionChanged;
        }

        #region IDisposable implementation

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tears down in order: unsubscribe from option and device events, cancel and dispose each
        /// outing, clear both outing maps, then dispose the queue, the private store and the
        /// feature. After that it hands every secondary logger back to the device collection, stops
        /// background outing data and finally sets m_isDisposed. Callbacks already posted to the
        /// dispatcher check that flag and do nothing. Calling it with disposing false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                if (this.m_device != null && this.m_device.OffloadProperties != null)
                {
                    this.m_device.OffloadProperties.AutoOffloadModeChanged -= this.m_device_OffloadProperties_AutomaticOffloadModeChanged;
                }

                if (this.m_offloadOptions != null)
                {
                    this.m_offloadOptions.IsAutoOffloadEnabledChanged -= this.m_offloadOptions_IsAutoOffloadEnabledChanged;
                    this.m_offloadOptions.ShortOutingThresholdSecondsChanged -= this.m_offloadOptions_ShortOutingThresholdSecondsChanged;
                    this.m_offloadOptions = null;
                }

                // Each outing is cancelled before it is disposed, so no offload keeps running
                // against a disposed outing.
                foreach (Outing outing in this.m_outings)
                {
                    outing.CancelOffload();
                    outing.Dispose();
                }

                // Unsubscribed before Clear, so the Reset from Clear runs no map rebuild or
                // UpdateCanXXX. The map is cleared explicitly on the next line instead.
                this.m_outings.CollectionChanged -= m_outings_CollectionChanged;
                this.m_outings.Clear();
                this.m_outingsByOutingNumber.Clear();

                if (this.m_offloadQueue != null)
                {
                    this.m_offloadQueue.Dispose();
                    this.m_offloadQueue = null;
                }

                if (this.PCPrivateStore != null)
                {
                    this.PCPrivateStore.Dispose();
                    this.PCPrivateStore = null;
                }

                if (this.m_scrutineeringFeature != null)
                {
                    this.m_scrutineeringFeature.Dispose();
                    this.m_scrutineeringFeature = null;
                }

                var deviceCollection = this.m_device.ParentService.Devices;
                deviceCollection.CollectionChanged -= this.Devices_CollectionChanged;

                // Each tracked secondary logger is removed from the parent device collection, then
                // the local list is emptied.
                var otherLoggers = this.m_secondaryLoggers;
                foreach (var secondaryLogger in otherLoggers)
                {
                    deviceCollection.RemoveSecondaryLogger(secondaryLogger);
                }

                this.m_secondaryLoggers.Clear();

                if (this.m_device.BackgroundOutingService != null)
                {
                    this.m_device.BackgroundOutingService.StopBackgroundOutingData(this);
                }

                this.m_pendingBackgroundOutingOffloads.Clear();

                // Set last; posted callbacks (SummaryMessage, job completions, offload completion)
                // test this flag before touching state.
                m_isDisposed = true;
            }
        }

        #endregion

        #region IOffloadService implementation

        #region States

        /// <summary>
        /// Builds the job queue named after the device key, pointed at the device IP address and
        /// the offload port that OffloadOptions derives from the logged-channels data set, and
        /// using the device byte order. An IOException is logged and turns the state to Error. In
        /// either case the Can* flags are recomputed afterwards.
        /// </summary>
        public void Initialize()
        {
            try
            {
                this.m_offloadQueue = new OffloadJobQueue(
                    this.m_device.Key + "- Offload Job Queue",
                    new System.Net.IPEndPoint(
                        this.m_device.DevicePresenceContext.Details.IPAddress,
                        OffloadOptions.GetOffloadPort(new LoggedChannelsDataSet(this.PCPrivateStore, this.IsScrutineering))),
                	this.m_device.IsLittleEndian);
            }
            catch (System.IO.IOException ioe)
            {
                Log.Add(Severity.Error, this.m_source, "Failed to decode setup: {0}", ioe.Message);
                this.State = OffloadServiceState.Error;
            }

            this.UpdateCanXXX();
        }

        /// <summary>
        /// The setter acts only on a change of value. Unsupported and SupportedWithoutSyncData
        /// immediately call Refresh, which then reads the outing list or the sync data. Unknown and
        /// Supported only store the value, and any other value throws UnexpectedEnumValueException.
        /// </summary>
        internal BackgroundOutingDataState BackgroundOutingDataState
        {
            get => this.m_isBackgroundOutingDataSupported;

            set
            {
                if (value != m_isBackgroundOutingDataSupported)
                {
                    m_isBackgroundOutingDataSupported = value;

                    switch (value)
                    {
                        case BackgroundOutingDataState.Unknown:
                            break;
                        case BackgroundOutingDataState.Supported:
                            break;
                        case BackgroundOutingDataState.Unsupported:
                        case BackgroundOutingDataState.SupportedWithoutSyncData:
                            this.Refresh();
                            break;
                        default:
                            throw new UnexpectedEnumValueException(nameof(value), (int)value, typeof(BackgroundOutingDataState));
                    }
                }
            }
        }

        /// <summary>
        /// The setter called off the UI thread posts itself to the dispatcher and re-enters there,
        /// unless the service has been disposed by then. On the UI thread a value that differs from
        /// the current one is stored and processed at once. A summary stored while the state is not
        /// Idle is not processed until a different message arrives.
        /// </summary>
        internal BackgroundOutingSummaryMessage SummaryMessage
        {
            get => this.m_summaryMessage;

            set
            {
                if (this.m_dispatcher.CheckAccess() == true)
                {
                    if (value != this.m_summaryMessage)
                    {
                        this.m_summaryMessage = value;
                        this.ProcessBackgroundOutingMessages();
                    }
                }
                else
                {
                    this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        if (m_isDisposed == false)
                        {
                            this.SummaryMessage = value;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Recomputes the four command flags; each private setter raises its changed event only
        /// when the value actually changes. CanRefresh requires Idle and a background-data state
        /// other than Supported. CanDeleteAll requires Idle and at least one deletable outing.
        /// CanCancelOffloads depends only on some outing being Pending or Processing, whatever the
        /// service state.
        /// </summary>
        internal void UpdateCanXXX()
        {
            this.CanRefresh = this.State == OffloadServiceState.Idle && this.BackgroundOutingDataState != BackgroundOutingDataState.Supported;
            this.UpdateCanOffloadAll();
            this.CanDeleteAll = this.State == OffloadServiceState.Idle && this.m_outings.Any(o => o.CanDelete);
            this.CanCancelOffloads = this.m_outings.Any(o => o.Status.State == OutingOffloadState.Pending || o.Status.State == OutingOffloadState.Processing);
        }

        /// <summary>
        /// True only in Idle or Offloading and when at least one outing passes
        /// OutingQualifiesForOffloadAll. It is also called alone when the short-outing threshold
        /// changes.
        /// </summary>
        internal void UpdateCanOffloadAll()
        {
            this.CanOffloadAll = (this.State == OffloadServiceState.Idle || this.State == OffloadServiceState.Offloading) &&
                this.m_outings.Any(OutingQualifiesForOffloadAll);
        }

        #endregion

        #region Outings Definition

        public ObservableCollection<IOuting> Outings => this.m_outings;

        #endregion

        #region State properties and events

        /// <summary>
        /// On a real change the setter logs the old and new values, lets every outing update
        /// CanDelete and raises StateChanged, in that order, then recomputes the Can* flags.
        /// Setting the same value does nothing.
        /// </summary>
        public OffloadServiceState State
        {
            get => this.m_state;

            private set
            {
                if (this.m_state != value)
                {
                    Log.Add(Severity.Debug, this.m_source, "State changed from '{0}' to '{1}'", this.m_state, value);
                    this.m_state = value;
                    this.OnStateChanged();
                    this.UpdateCanXXX();
                }
            }
        }

        public event EventHandler StateChanged;

        protected virtual void OnStateChanged()
        {
            foreach (Outing outing in this.m_outings)
            {
                outing.UpdateCanDelete();
            }

            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Delete

        /// <summary>
        /// The deletable outings are snapshotted with ToList, so later changes to the collection do
        /// not alter what the job deletes or what deleteJob_Completed marks.
        /// </summary>
        public bool DeleteAll() => this.Delete(this.m_outings.Where(o => o.CanDelete).ToList());

        internal bool Delete(IOuting outing) => this.Delete(new[] { outing });

        [SuppressMessage("Reliability", "RCS1047: Non-asynchronous method name should not end with 'Async'.", Justification = "The call is asynchronous, even if returns void.")]
        private bool Delete(IEnumerable<IOuting> outingsToDelete)
        {
            bool result = false;

            if (this.State == OffloadServiceState.Idle)
            {
                this.State = OffloadServiceState.Deleting;
                var job = new DeleteOutingsJob(outingsToDelete, this.IsScrutineering);

                // The lambda captures the same outingsToDelete sequence that was given to the job,
                // so completion marks exactly those outings. BeginInvoke moves the handler onto
                // the UI thread whichever thread raises the event.
                job.Completed += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => this.deleteJob_Completed(outingsToDelete)));
                job.Aborted += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(this.deleteJob_Aborted));
                this.m_offloadQueue.AddJob(job);
                result = true;
            }

            return result;
        }

        public event EventHandler OutingsMarkedForDeletion;

        protected virtual void OnOutingsMarkedForDeletion(EventArgs args)
        {
            this.OutingsMarkedForDeletion?.Invoke(this, args);
        }

        public bool CanDeleteAll
        {
            get => this.m_canDeleteAll;

            private set
            {
                if (this.m_canDeleteAll != value)
                {
                    this.m_canDeleteAll = value;
                    this.OnCanDeleteAllChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanDeleteAllChanged;

        protected virtual void OnCanDeleteAllChanged(EventArgs args)
        {
            this.CanDeleteAllChanged?.Invoke(this, args);
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Off the UI thread the call is re-run on m_dispatcher and the caller waits for it. After
        /// disposal it does nothing, and outside Idle it only logs. A full outing list is read when
        /// forced, in scrutineering mode, or when background offloads are pending. Otherwise
        /// Unknown or Supported requests background data, SupportedWithoutSyncData reads sync data
        /// and Unsupported reads the list.
        /// </summary>
        public void Refresh(bool forceFullInformation = false)
        {
            if (Dispatcher.CurrentDispatcher != this.m_dispatcher)
            {
                this.m_dispatcher.InvokeAndWait(new Action(() => this.Refresh(forceFullInformation)));
                return;
            }

            if (!m_isDisposed)
            {
                if (this.State == OffloadServiceState.Idle)
                {
                    if (forceFullInformation || this.IsScrutineering || this.m_pendingBackgroundOutingOffloads.Any())
                    {
                        this.ReadOutingsList();
                    }
                    else
                    {
                        switch (this.BackgroundOutingDataState)
                        {
                            case BackgroundOutingDataState.Unknown:
                            case BackgroundOutingDataState.Supported:
                                this.RequestBackgroundOutingData();
                                break;
                            case BackgroundOutingDataState.SupportedWithoutSyncData:
                                this.RefreshSyncData();
                                break;
                            case BackgroundOutingDataState.Unsupported:
                                this.ReadOutingsList();
                                break;
                            default:
                                throw new UnexpectedEnumValueException(nameof(this.BackgroundOutingDataState), (int)this.BackgroundOutingDataState, typeof(BackgroundOutingDataState));
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Debug, this.m_source, "Not refreshing (in {0} state)", this.State);
                }
            }
        }

        /// <summary>
        /// The state stays Idle here; the answer arrives later through SummaryMessage. The flag
        /// makes the next processed summary also create secondary loggers and try auto-offload.
        /// </summary>
        private void RequestBackgroundOutingData()
        {
            Log.Add(Severity.Debug, this.m_source, "Refreshing by requesting background outing data");
            this.m_device.BackgroundOutingService.RequestBackgroundOutingData(this);
            this.m_backgroundDataTriggeredByRefresh = true;
        }

        [SuppressMessage("Reliability", "RCS1047: Non-asynchronous method name should not end with 'Async'.", Justification = "The call is asynchronous, even if returns void.")]
        private void ReadOutingsList()
        {
            LoggedChannelsDataSet dataSet = new LoggedChannelsDataSet(this.PCPrivateStore, this.IsScrutineering);
            if (this.IsScrutineering || dataSet.SetupIdentifier != Guid.Empty)
            {
                this.State = OffloadServiceState.Refreshing;
                Log.Add(Severity.Debug, this.m_source, "Requesting outings list");
                var job = new ReadOutingsListJob(this.Device.DeviceName, this.IsScrutineering);

                // Only hidden secondary loggers are refreshed from here, each with
                // forceFullInformation set, so their own services read a full outing list as well.
                foreach (var secondaryLogger in this.m_secondaryLoggers.Where(l => l.IsHidden))
                {
                    if (secondaryLogger.OffloadService != null)
                    {
                        secondaryLogger.OffloadService.Refresh(true);
                    }
                }

                // The handler keeps a reference to the job so it can read Result once it
                // completes.
                job.Completed += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => this.readOutingsJob_Completed(job)));
                job.Aborted += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(this.readOutingsJob_Aborted));
                this.m_offloadQueue.AddJob(job);
            }
            else
            {
                Log.Add(Severity.Information, this.m_source, "Not requesting outings list (setup does not support logged data)");
                this.State = OffloadServiceState.Idle;
            }
        }

        [SuppressMessage("Reliability", "RCS1047: Non-asynchronous method name should not end with 'Async'.", Justification = "The call is asynchronous, even if returns void.")]
        public void RefreshSyncData()
        {
            if (this.State == OffloadServiceState.Idle)
            {
                if (this.BackgroundOutingDataState == BackgroundOutingDataState.Unsupported ||
                    this.BackgroundOutingDataState == BackgroundOutingDataState.SupportedWithoutSyncData)
                {
                    var dataSet = new LoggedChannelsDataSet(this.PCPrivateStore, this.IsScrutineering);
                    if (this.IsScrutineering || dataSet.SetupIdentifier != Guid.Empty)
                    {
                        this.State = OffloadServiceState.Refreshing;
                        Log.Add(Severity.Debug, this.m_source, "Refreshing sync data");
                        var job = new ReadSyncDataJob(this.Device.DeviceName, this.IsScrutineering);

                        job.Completed += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => this.readSyncDataJob_Completed(job)));
                        job.Aborted += (s, e) => this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(this.readSyncDataJob_Aborted));
                        this.m_offloadQueue.AddJob(job);
                    }
                    else
                    {
                        Log.Add(Severity.Information, this.m_source, "Not refreshing sync data (setup does not support logged data)");
                    }
                }
            }
        }

        public bool CanRefresh
        {
            get => this.m_canRefresh;

            private set
            {
                if (this.m_canRefresh != value)
                {
                    this.m_canRefresh = value;
                    this.OnCanRefreshChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanRefreshChanged;

        protected virtual void OnCanRefreshChanged(EventArgs args)
        {
            this.CanRefreshChanged?.Invoke(this, args);
        }

        #endregion

        #region Cancel Offloads

        /// <summary>
        /// Calls CancelOffload on every outing, whatever its status, and does not change the
        /// service state itself.
        /// </summary>
        public void CancelOffloads()
        {
            Log.Add(Severity.Debug, this.m_source, "Cancelling offloads");
            foreach (Outing outing in this.m_outings)
            {
                outing.CancelOffload();
            }
        }

        public bool CanCancelOffloads
        {
            get => this.m_canCancelOffloads;

            private set
            {
                if (this.m_canCancelOffloads != value)
                {
                    this.m_canCancelOffloads = value;
                    this.OnCanCancelOffloadsChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanCancelOffloadsChanged;

        protected virtual void OnCanCancelOffloadsChanged(EventArgs args)
        {
            this.CanCancelOffloadsChanged?.Invoke(this, args);
        }

        #endregion

        #region Offload All

        /// <summary>
        /// Starts offloads in ascending RawStartTime order; for raw times 300, 100 and 200 the
        /// outings start as 100, 200, 300. Outings built from background summaries have a raw start
        /// time of 0, so they sort first. Only outings passing OutingQualifiesForOffloadAll are
        /// started, and the log reports how many were.
        /// </summary>
        public void OffloadAll()
        {
            Log.Add(Severity.Debug, this.m_source, "Offloading all outings");
            int queued = 0;
            foreach (Outing outing in this.m_outings.Cast<Outing>().OrderBy(o => o.RawStartTime))
            {
                if (OutingQualifiesForOffloadAll(outing) == true)
                {
                    outing.BeginOffload();
                    queued++;
                }
            }

            Log.Add(Severity.Debug, this.m_source, "{0} outings queued for offload", queued);
        }

        public bool CanOffloadAll
        {
            get => this.m_canOffloadAll;

            private set
            {
                if (value != this.m_canOffloadAll)
                {
                    this.m_canOffloadAll = value;
                    this.OnCanOffloadAllChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanOffloadAllChanged;

        protected virtual void OnCanOffloadAllChanged(EventArgs args)
        {
            this.CanOffloadAllChanged?.Invoke(this, args);
        }

        #endregion

        public bool IsScrutineering { get; private set; }

        /// <summary>
        /// Tells the device's background outing service to stop sending data to this service.
        /// </summary>
        public void StopBackgroundOutingUpdates()
        {
            this.m_device.BackgroundOutingService.StopBackgroundOutingData(this);
        }

        /// <summary>
        /// The private setter clears IsActive on the previous outing, sets it on the new one and
        /// raises ActiveOutingChanged. A value equal to the current one changes nothing, and null
        /// leaves no outing active.
        /// </summary>
        public IOuting ActiveOuting
        {
            get => this.m_activeOuting;
            private set
            {
                if (value != this.m_activeOuting)
                {
                    if (this.m_activeOuting != null)
                    {
                        this.m_activeOuting.IsActive = false;
                    }

                    this.m_activeOuting = (Outing)value;

                    if (this.m_activeOuting != null)
                    {
                        this.m_activeOuting.IsActive = true;
                    }

                    this.OnActiveOutingChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ActiveOutingChanged;

        protected virtual void OnActiveOutingChanged(EventArgs args)
        {
            this.ActiveOutingChanged?.Invoke(this, args);
        }

        #endregion

        /// <summary>
        /// A job is accepted only in Idle or Offloading, and accepting it switches the state to
        /// Offloading. In any other state, for example while Refreshing or Deleting, the job is
        /// cancelled instead.
        /// </summary>
        internal void QueueOffloadJob(OffloadOutingJob job)
        {
            if (this.State == OffloadServiceState.Idle || this.State == OffloadServiceState.Offloading)
            {
                this.State = OffloadServiceState.Offloading;
                this.m_offloadQueue.AddJob(job);
            }
            else
            {
                job.Cancel();
            }
        }

        /// <summary>
        /// Batch form of QueueOffloadJob: either all jobs are queued and the state becomes
        /// Offloading, or every job is cancelled.
        /// </summary>
        internal void QueueOffloadJobs(IEnumerable<OffloadOutingJob> jobs)
        {
            if (this.State == OffloadServiceState.Idle || this.State == OffloadServiceState.Offloading)
            {
                this.State = OffloadServiceState.Offloading;
                this.m_offloadQueue.AddJobs(jobs);
            }
            else
            {
                foreach (var job in jobs)
                {
                    job.Cancel();
                }
            }
        }

        /// <summary>
        /// Rejects non-background outings with ArgumentException and ignores an outing already
        /// pending (it is only logged). Refresh is called in every case. In Idle it reads the full
        /// list because the pending list is non-empty, and readOutingsJob_Completed then starts the
        /// offload. In other states the outing waits until ProcessOutingOffloadCompleted sees no
        /// other offload running.
        /// </summary>
        internal void QueueBackgroundOutingOffload(Outing outing)
        {
            if (outing.IsBackgroundOuting == false)
            {
                throw new ArgumentException("Outing must be a background outing.");
            }

            if (this.m_pendingBackgroundOutingOffloads.Contains(outing) == false)
            {
                Log.Add(Severity.Debug, this.m_source, "Queuing background outing #{0} for offload.", outing.OutingNumber);
                this.m_pendingBackgroundOutingOffloads.Add(outing);
            }
            else
            {
                Log.Add(Severity.Debug, this.m_source, "Background outing #{0} already queued for offload.", outing.OutingNumber);
            }

            this.Refresh();
        }

        /// <summary>
        /// Removes the outing from the pending list if present; it logs only when something was
        /// removed.
        /// </summary>
        internal void CancelBackgroundOutingOffload(Outing outing)
        {
            if (this.m_pendingBackgroundOutingOffloads.Remove(outing))
            {
                Log.Add(Severity.Debug, this.m_source, "Canceled pending background outing #{0} offload.", outing.OutingNumber);
            }
        }

        /// <summary>
        /// May be called from any thread; the handling is posted to the dispatcher.
        /// </summary>
        internal void OnOutingOffloadCompleted(bool aborted)
        {
            this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => this.ProcessOutingOffloadCompleted(aborted)));
        }

        internal EthernetDevice Device => this.m_device;

        internal IDataSetStore PCPrivateStore { get; private set; }

        /// <summary>
        /// Runs only in Idle; in any other state the stored summary is not applied. Summary entries
        /// whose number is already known update Available outings in place. Unknown numbers become
        /// new outings, and Available outings missing from the summary are removed and disposed.
        /// Outings being offloaded or already offloaded are not changed here.
        /// </summary>
        private void ProcessBackgroundOutingMessages()
        {
            if (this.State == OffloadServiceState.Idle)
            {
                bool outingListChanged = false;
                DateTime utcNow = DateTime.UtcNow;

                foreach (BackgroundOutingDetailMessage outingDetail in this.SummaryMessage.Outings)
                {
                    // Start times are seconds after the Unix epoch; a StartTime of 90 becomes
                    // 1970-01-01 00:01:30 UTC.
                    DateTime startTime = Time.UnixEpoch.AddSeconds(outingDetail.StartTime);
                    Outing existingOuting = null;
                    if (this.m_outingsByOutingNumber.TryGetValue(outingDetail.OutingNumber, out existingOuting))
                    {
                        if (existingOuting.Status.State == OutingOffloadState.Available)
                        {
                            // Since combined status doesn't change (and won't arrive before offload has begun), we can put it in this if clause.
                            existingOuting.IsCombined = outingDetail.IsCombined;

                            // The duration is truncated to whole seconds and compared with the
                            // stored duration. From 120 s, a report of 125.7 gives 125 > 120, so
                            // the outing becomes active. A repeated 120 on the active outing
                            // clears ActiveOuting once its last increase is more than 2 s old.
                            int duration = (int)outingDetail.Duration;
                            bool durationIncreased = (duration > existingOuting.Duration.TotalSeconds);
                            if (durationIncreased == true)
                            {
                                this.ActiveOuting = existingOuting;
                            }
                            else
                            {
                                if (existingOuting == this.m_activeOuting)
                                {   // Timeout
                                    if ((utcNow - existingOuting.LastDurationIncrementUtc).TotalSeconds > s_activeOutingTimeoutSeconds)
                                    {
                                        this.ActiveOuting = null;
                                    }
                                }
                            }

                            existingOuting.Duration = TimeSpan.FromSeconds(duration);
                            existingOuting.StartTime = startTime;
                        }
                    }
                    else
                    {
                        // The raw start time is 0 here, so these outings sort first in OffloadAll.
                        OutingSummary outingSummary = new OutingSummary(
                            outingDetail.OutingNumber,
                            0,    // raw start time (is not used)
                            startTime,
                            (int)outingDetail.Duration,
                            outingDetail.IsMarkedForDeletion,
                            Guid.Empty,
                            null,
                            true,
                            outingDetail.IsCombined);

                        // Unlike the outing-list path, which passes sync data as the third
                        // argument, the detail's SyncLoggers go in as the fourth Outing argument.
                        var outing = new Outing(this, outingSummary, null, outingDetail.SyncLoggers);

                        Log.Add(Severity.Debug, this.m_source, $"Adding outing #{outing.OutingNumber} (present in background outing info)");
                        // The collection handler adds the outing to m_outingsByOutingNumber, so
                        // the next summary finds it through TryGetValue.
                        this.m_outings.Add(outing);
                        outingListChanged = true;
                    }
                }

                // Walks backwards so that removing an outing does not shift the outings not yet
                // visited.
                for (int iOuting = this.m_outings.Count - 1; iOuting >= 0; iOuting--)
                {
                    IOuting outing = this.m_outings[iOuting];
                    // Only Available outings are dropped when missing from the summary; Pending,
                    // Processing and offloaded outings are kept.
                    if (outing.Status.State == OutingOffloadState.Available &&
                        this.SummaryMessage.Outings.Any(o => o.OutingNumber == outing.OutingNumber) == false)
                    {
                        Log.Add(Severity.Debug, this.m_source, $"Removing outing #{outing.OutingNumber} (no longer present in background outing info)");
                        this.m_outings.Remove(outing);
                        outingListChanged = true;
                        if (outing == this.m_activeOuting)
                        {
                            this.ActiveOuting = null;
                        }

                        ((Outing)outing).Dispose();
                    }
                }

                // These steps run only for the summary that answers a Refresh. They create
                // secondary logger devices for all outings' SecondaryLoggers, try auto-offload,
                // then clear the flag.
                if (this.m_backgroundDataTriggeredByRefresh)
                {
                    var syncData = this.m_outings.SelectMany(o => o.SecondaryLoggers);
                    this.EnsureSecondaryLoggerDevicesAreCreated(syncData);

                    this.TryAutoOffloadAll();
                    this.m_backgroundDataTriggeredByRefresh = false;
                }

                // The collection handler has already recomputed the flags on each add and remove;
                // this call runs once more after the pass.
                if (outingListChanged)
                {
                    this.UpdateCanXXX();
                }
            }
        }

        /// <summary>
        /// Ignored after disposal. An aborted offload returns the state to Idle. Otherwise, while
        /// the state is not Idle, it waits as long as any non-background outing is still Pending or
        /// Processing. Once none are, pending background offloads trigger a list read, which sets
        /// Refreshing, and their offloads start in readOutingsJob_Completed; with nothing pending
        /// the state returns to Idle.
        /// </summary>
        private void ProcessOutingOffloadCompleted(bool aborted)
        {
            if (this.m_isDisposed == false)
            {
                if (aborted == false)
                {
                    if (this.State != OffloadServiceState.Idle)
                    {
                        // Background outings are left out of this check, so their own offloads do
                        // not keep the service waiting here.
                        bool moreOutingsOffloading = m_outings.Cast<Outing>().Any(o => o.IsBackgroundOuting == false && (o.Status.State == OutingOffloadState.Pending || o.Status.State == OutingOffloadState.Processing));
                        if (!moreOutingsOffloading)
                        {
                            if (this.m_pendingBackgroundOutingOffloads.Any())
                            {
                                Log.Add(Severity.Debug, this.m_source, "Preparing to offload background outings");
                                this.ReadOutingsList();
                            }
                            else
                            {
                                Log.Add(Severity.Debug, this.m_source, "Offload complete");
                                this.State = OffloadServiceState.Idle;
                            }
                        }
                        else
                        {
                            Log.Add(Severity.Debug, this.m_source, "Offloading next pending outing");
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Warning, this.m_source, "Offload aborted");
                    this.State = OffloadServiceState.Idle;
                }
            }
        }

        #region Handlers of events

        /// <summary>
        /// Marks each outing that was handed to the job as marked for deletion and raises
        /// OutingsMarkedForDeletion while the state is still Deleting. It sets Idle only after
        /// that.
        /// </summary>
        private void deleteJob_Completed(IEnumerable<IOuting> deletedOutings)
        {
            if (this.m_isDisposed == false)
            {
                Log.Add(Severity.Debug, this.m_source, "Finished deleting outings");
                foreach (Outing outing in deletedOutings.Cast<Outing>())
                {
                    outing.IsMarkedForDeletion = true;
                }

                this.OnOutingsMarkedForDeletion(EventArgs.Empty);
                this.State = OffloadServiceState.Idle;
            }
        }

        private void deleteJob_Aborted()
        {
            if (this.m_isDisposed == false)
            {
                this.State = OffloadServiceState.Idle;
            }
        }

        /// <summary>
        /// RefreshOutingsCollection with null treats every current outing as gone from the device.
        /// Available and offloaded outings stay flagged as no longer present, Pending and
        /// Processing outings stay with an error logged, and the rest are cancelled, disposed and
        /// removed. The state then becomes Error, in which Refresh, Delete and offload queuing are
        /// refused.
        /// </summary>
        private void readOutingsJob_Aborted()
        {
            if (this.m_isDisposed == false)
            {
                Log.Add(Severity.Warning, this.m_source, "Failed to obtain list of outings from device");
                this.RefreshOutingsCollection(null);
                this.State = OffloadServiceState.Error;
            }
        }

        /// <summary>
        /// Merges the read list into the collection and sets Idle before anything is offloaded;
        /// while the state is still Refreshing, QueueOffloadJob would cancel the job. Auto-offload
        /// may then start. Each pending background outing still in the collection, found by
        /// reference because matched outings are kept as the same objects, gets BeginOffload.
        /// Missing ones are disposed, and the pending list is emptied.
        /// </summary>
        private void readOutingsJob_Completed(ReadOutingsListJob readOutingsListJob)
        {
            if (this.m_isDisposed == false)
            {
                Log.Add(Severity.Information, this.m_source, "Outings list retrieved from device");
                var result = (ReadOutingsListJobResult)readOutingsListJob.Result;
                this.RefreshOutingsCollection(result);

                this.State = OffloadServiceState.Idle;
                if (this.m_offloadOptions != null)
                {
                    this.TryAutoOffloadAll();
                }

                if (this.m_pendingBackgroundOutingOffloads.Any() == true)
                {
                    Log.Add(Severity.Debug, this.m_source, "Offloading {0} background outings", this.m_pendingBackgroundOutingOffloads.Count);
                    foreach (var outing in this.m_pendingBackgroundOutingOffloads)
                    {
                        if (this.m_outings.Contains(outing))
                        {
                            Log.Add(Severity.Debug, this.m_source, "Offloading background outing #{0}", outing.OutingNumber);
                            outing.BeginOffload();
                        }
                        else
                        {
                            Log.Add(Severity.Warning, this.m_source, "Failed to find outing for background outing #{0}", outing.OutingNumber);
                            outing.Dispose();
                        }
                    }

                    this.m_pendingBackgroundOutingOffloads.Clear();
                }
            }
        }

        /// <summary>
        /// Same handling as a failed outing-list read: every current outing is treated as no longer
        /// on the device, and the state becomes Error.
        /// </summary>
        private void readSyncDataJob_Aborted()
        {
            if (this.m_isDisposed == false)
            {
                Log.Add(Severity.Warning, this.m_source, "Failed to obtain sync data from device");
                this.RefreshOutingsCollection(null);
                this.State = OffloadServiceState.Error;
            }
        }

        /// <summary>
        /// Creates devices for the returned sync loggers, returns to Idle and may auto-offload. The
        /// outing collection is not changed by this path.
        /// </summary>
        private void readSyncDataJob_Completed(ReadSyncDataJob readSyncDataJob)
        {
            if (this.m_isDisposed == false)
            {
                Log.Add(Severity.Information, this.m_source, "Sync data retrieved from device");
                var result = (ReadSyncDataJobResult)readSyncDataJob.Result;
                this.EnsureSecondaryLoggerDevicesAreCreated(result.SyncData);
                this.State = OffloadServiceState.Idle;
                if (this.m_offloadOptions != null)
                {
                    this.TryAutoOffloadAll();
                }
            }
        }

        /// <summary>
        /// A change of the device's auto-offload mode re-evaluates auto-offload at once.
        /// </summary>
        private void m_device_OffloadProperties_AutomaticOffloadModeChanged(object sender, EventArgs e)
        {
            this.TryAutoOffloadAll();
        }

        private void m_offloadOptions_IsAutoOffloadEnabledChanged(object sender, EventArgs e)
        {
            this.TryAutoOffloadAll();
        }

        #endregion

        /// <summary>
        /// Hidden devices never auto-offload. AlwaysEnabled offloads, AlwaysDisabled does not,
        /// Automatic follows OffloadOptions.IsAutoOffloadEnabled, and any other mode throws
        /// UnexpectedEnumValueException.
        /// </summary>
        private void TryAutoOffloadAll()
        {
            if (this.m_device.IsHidden == false)
            {
                bool? doOffload = null;
                switch (this.m_device.OffloadProperties.AutoOffloadMode)
                {
                    case AutoOffloadMode.AlwaysEnabled:
                        doOffload = true;
                        break;
                    case AutoOffloadMode.Automatic:
                        doOffload = this.m_offloadOptions.IsAutoOffloadEnabled;
                        break;
                    case AutoOffloadMode.AlwaysDisabled:
                        doOffload = false;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(this.m_device.OffloadProperties.AutoOffloadMode), (int)this.m_device.OffloadProperties.AutoOffloadMode, typeof(AutoOffloadMode));
                }

                if (doOffload == true)
                {
                    Log.Add(Severity.Information, this.m_source, "Auto-offloading all outings");
                    this.OffloadAll();
                }
            }
        }

        /// <summary>
        /// Must run on the dispatcher thread; VerifyAccess throws otherwise. Outings whose numbers
        /// appear in the result are updated in place, keeping the same objects, and new numbers get
        /// new Outing objects. For example, if the result holds 3 and 5 while the collection holds
        /// 3 and 4, then 3 is updated, 5 is added, and 4 is handled according to its offload
        /// status. A null result sends every current outing through that status handling.
        /// </summary>
        private void RefreshOutingsCollection(ReadOutingsListJobResult result)
        {
            this.m_dispatcher.VerifyAccess();
            Log.Add(Severity.Debug, this.m_source, "Refreshing outings collection...");

            var oldOutings = this.m_outings.Cast<Outing>().ToList();

            var newCollection = new List<IOuting>();

            if (result?.Outings != null)
            {
                foreach (OutingSummary outingSummary in result.Outings)
                {
                    // Per-outing sync data is filtered by outing number; it is null when the
                    // result carries no sync data, which selects the plain "new outing" log text
                    // below.
                    var syncData = result.SyncData?.Where(sd => sd.OutingNumber == outingSummary.OutingNumber)?.ToList();
                    this.EnsureSecondaryLoggerDevicesAreCreated(syncData);

                    Outing outing;
                    if (this.m_outingsByOutingNumber.TryGetValue(outingSummary.OutingNumber, out outing))
                    {
                        outing.UpdateDetails(outingSummary, syncData, null);
                        newCollection.Add(outing);
                        oldOutings.Remove(outing);
                        this.AddOutingLogEntry($"Detected existing outing: ", outing);
                    }
                    else
                    {
                        outing = new Outing(this, outingSummary, syncData, null);
                        newCollection.Add(outing);
                        if (syncData == null)
                        {
                            this.AddOutingLogEntry($"Detected new outing: ", outing);
                        }
                        else
                        {
                            this.AddOutingLogEntry($"Detected new synchronized outing: ", outing);
                        }
                    }
                }
            }

            // Of those outings we have, but have not seen, notify them (only when they are of interest) and schedule to delete them from the collection.
            foreach (var outing in oldOutings)
            {
                // Available and offloaded outings stay listed but are flagged as no longer on the
                // device.
                if (outing.Status.State == OutingOffloadState.Available ||
                    outing.Status.State == OutingOffloadState.Offloaded ||
                    outing.Status.State == OutingOffloadState.OffloadedWithWarning)
                {
                    outing.SetNoLongerPresentOnDevice();
                    newCollection.Add(outing);
                    this.AddOutingLogEntry($"Have previously offloaded outing: ", outing);
                }
                else if (outing.Status.State == OutingOffloadState.Pending ||
                        outing.Status.State == OutingOffloadState.Processing)
                {
                    // Removed from the pending background list so readOutingsJob_Completed does
                    // not try to start it.
                    this.m_pendingBackgroundOutingOffloads.Remove(outing);
                    outing.SetNoLongerPresentOnDevice();
                    newCollection.Add(outing);
                    Log.Add(Severity.Error, this.m_source, $"Outing #{outing.OutingNumber} was queued for offload, but is no longer present on the device");
                }
                else
                {
                    // Outings in any other status are cancelled, disposed and left out of
                    // newCollection, so the next loop removes them.
                    this.m_pendingBackgroundOutingOffloads.Remove(outing);
                    outing.CancelOffload();
                    outing.Dispose();
                }
            }

            // Remove outings that are not in the new list.
            foreach (var outing in this.m_outings.Except(newCollection).ToList())
            {
                // Every current outing missing from newCollection is removed here, which triggers
                // a map update and a flag recompute per removal. The set difference is copied with
                // ToList first because the collection cannot change while it is being enumerated.
                Log.Add(Severity.Debug, this.m_source, $"Removing outing #{outing.OutingNumber} (no longer present in read outings list)");
                this.m_outings.Remove(outing);
            }

            // Add outings that are not in the old list.
            int allNewOutings = 0;
            // Only objects not already in the collection are added; reused outings keep their
            // place. An outing number that is already mapped would throw in the collection
            // handler.
            foreach (var outing in newCollection.Except(this.m_outings).ToList())
            {
                Log.Add(Severity.Debug, this.m_source, $"Adding outing #{outing.OutingNumber} (present in read outings list)");
                this.m_outings.Add(outing);
                allNewOutings++;
            }

            Log.Add(Severity.Debug, this.m_source, "Detected {0} new outings (now have {1} outings)", allNewOutings, this.m_outings.Count);
        }

        /// <summary>
        /// Null or empty input does nothing. A sync entry is skipped when a tracked logger matches
        /// its name (directly or through the compatible metafile name from CompatibilityCache), its
        /// serial number and its network address. Otherwise the device collection is asked for the
        /// logger through the dispatcher, and a non-null result is tracked; a null result is logged
        /// as an error.
        /// </summary>
        internal void EnsureSecondaryLoggerDevicesAreCreated(IEnumerable<ISynchronizedLogger> syncData)
        {
            if (syncData != null && syncData.Any())
            {
                EthernetDeviceCollection devices = this.m_device.ParentService.Devices;

                foreach (var sync in syncData)
                {
                    if (!this.m_secondaryLoggers.Any(l =>
                    {
                        if (l.Key.DeviceName == sync.Name || l.Key.DeviceName == this.m_device.ParentService.CompatibilityCache.ObtainCompatibleMetafileName(sync.Name))
                        {
                            if (l.SerialNumber == sync.SerialNumber)
                            {
                                return l.NetworkAddress.Equals(sync.Address);
                            }
                        }

                        return false;
                    }))
                    {
                        Log.Add(Severity.Debug, this.m_source, "Ensuring secondary logger {0} #{1} is present in the device collection", sync.Name, sync.SerialNumber);
                        // GetSecondaryLogger runs through m_dispatcher, and the caller waits for
                        // the returned device.
                        EthernetDevice secondaryLogger = (EthernetDevice)this.m_dispatcher.InvokeAndWait(new Func<EthernetDevice>(() => devices.GetSecondaryLogger(sync.Name, sync.Address, sync.SerialNumber)));
                        if (secondaryLogger != null)
                        {
                            this.m_secondaryLoggers.Add(secondaryLogger);
                            Log.Add(Severity.Debug, this.m_source, "Secondary logger {0} #{1} added/already present", sync.Name, sync.SerialNumber);
                        }
                        else
                        {
                            Log.Add(Severity.Error, this.m_source, "Failed to add secondary logger {0} #{1} (not found)", sync.Name, sync.SerialNumber);
                        }
                    }
                }
            }
        }

        [SuppressMessage("Reliability", "RCS1047: Non-asynchronous method name should not end with 'Async'.", Justification = "It does in fact happen on main thread.")]
        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Fill in the placeholder devices once we have obtained actual devices.
            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                var replacedDevices = new List<EthernetDevice>();
                foreach (var device in this.m_secondaryLoggers)
                {
                    if (e.OldItems.Contains(device))
                    {
                        replacedDevices.Add(device);
                    }
                }

                foreach (var deviceReplaced in replacedDevices)
                {
                    this.m_secondaryLoggers.Remove(deviceReplaced);
                    EthernetDevice replacement = e.NewItems
                        .OfType<EthernetDevice>()
                        .FirstOrDefault(l => l.Key.DeviceName == deviceReplaced.Key.DeviceName && l.SerialNumber == deviceReplaced.SerialNumber &&
                        l.NetworkAddress.Equals(deviceReplaced.NetworkAddress));
                    if (replacement != null)
                    {
                        this.m_secondaryLoggers.Add(replacement);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the outing id, the number and optional flags to the message; a short outing
        /// numbered 7 logs as "... #7, Short".
        /// </summary>
        private void AddOutingLogEntry(string message, IOuting outing)
        {
            Log.Add(Severity.Debug, this.m_source, message + "'{0}' #{1}{2}{3}{4}",
                outing.Id, outing.OutingNumber, outing.IsStaticTest == true ? ", Static Test" : string.Empty, outing.IsShort == true ? ", Short" : string.Empty,
                outing.IsMarkedForDeletion == true ? ", Marked For Delete" : string.Empty);
        }

        /// <summary>
        /// Only the offload-all flag is recomputed when the short-outing threshold changes.
        /// </summary>
        private void m_offloadOptions_ShortOutingThresholdSecondsChanged(object sender, EventArgs e)
        {
            this.UpdateCanOffloadAll();
        }

        /// <summary>
        /// Add throws on a duplicate outing number. Remove drops entries, and Reset rebuilds the
        /// map from the current contents. Replace and Move remove the old items before adding the
        /// new ones, so a moved outing is unmapped and mapped again without a duplicate. The Can*
        /// flags are recomputed after every change.
        /// </summary>
        private void m_outings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Maintain the map between outing numbers and outing objects to quickly find outings when receiving background outing messages.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        if (e.NewItems != null)
                        {
                            foreach (var newOuting in e.NewItems.Cast<Outing>())
                            {
                                if (this.m_outingsByOutingNumber.ContainsKey(newOuting.OutingNumber))
                                {
                                    throw new InvalidOperationException("Outing already exists in collection.");
                                }

                                this.m_outingsByOutingNumber.Add(newOuting.OutingNumber, newOuting);
                            }
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems != null)
                        {
                            foreach (var oldOuting in e.OldItems.Cast<Outing>())
                            {
                                this.m_outingsByOutingNumber.Remove(oldOuting.OutingNumber);
                            }
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Reset:
                    {
                        this.m_outingsByOutingNumber.Clear();
                        foreach (var oldOuting in this.m_outings.Cast<Outing>())
                        {
                            this.m_outingsByOutingNumber.Add(oldOuting.OutingNumber, oldOuting);
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    {
                        if (e.OldItems != null)
                        {
                            foreach (var oldOuting in e.OldItems.Cast<Outing>())
                            {
                                this.m_outingsByOutingNumber.Remove(oldOuting.OutingNumber);
                            }
                        }

                        if (e.NewItems != null)
                        {
                            foreach (var newOuting in e.NewItems.Cast<Outing>())
                            {
                                this.m_outingsByOutingNumber.Add(newOuting.OutingNumber, newOuting);
                            }
                        }
                    }

                    break;
            }

            this.UpdateCanXXX();
        }

        /// <summary>
        /// An outing qualifies only when it is not short, is not marked for deletion, and is
        /// Available or Offloaded. Outings that are OffloadedWithWarning, Pending or Processing are
        /// excluded.
        /// </summary>
        private static bool OutingQualifiesForOffloadAll(IOuting outing) => outing.IsShort == false && outing.IsMarkedForDeletion == false &&
                   (outing.Status.State == OutingOffloadState.Available || outing.Status.State == OutingOffloadState.Offloaded);
    }
}

using Qualefen.Chp.Communication.Offload.Messages;
using DordaVio.CodeLoading;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Threading.Tasks;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Job for offloading a single <see cref="IOuting"/> for an Ethernet device.
    /// </summary>
    [SuppressMessage("Security", "URF_UNREAD_FIELD:Unread field", Justification = "The MarshalByRefObject sponsor is used by remoting, so the static analysis in incorrect.")]
    internal class OffloadOutingJob : TcpOffloadJob
    {
        /// <summary>
        /// This is the step length for waiting on a free log file slot, which sets how quickly a
        /// cancellation is seen there.
        /// </summary>
        private static TimeSpan s_timeToWaitForLogFiles = TimeSpan.FromSeconds(0.5);

        private const string s_originalSummaryFileName = "Original Summary.txt";
        /// <summary>
        /// This is the slot count for the log file semaphore, both as its initial and its maximum
        /// count.
        /// </summary>
        private const int s_maxSimultaneouslyOffloadedFiles = 5;
        /// <summary>
        /// This is the limit in milliseconds for waiting on each secondary logger to become ready.
        /// </summary>
        private const int s_secondaryLoggerReadyWaitTimeMs = 10000;

        private readonly string m_source;
        private readonly ISponsor m_sponsor = new ClientSponsor();

        private readonly ManualResetEvent m_offloadUnderway = new ManualResetEvent(false);
        private readonly ManualResetEvent m_secondaryLoggerReady = new ManualResetEvent(false);

        // Safe for read access after OffloadUnderway event.
        private DecodeOutingJob m_decodeJob;
        private CancellationTokenSource m_cancellationTokenSource;

        private readonly DateTime m_from;
        private readonly DateTime m_to;

        private readonly bool m_writeRawDatasetsToDisk;

        private OutingStatusInformation m_offloadStatus;
        private bool m_disposed;
        private OutingInformation m_outingInformation;
        private readonly EthernetDevice m_device;
        private readonly Guid m_setupIdentifier;
        private readonly bool m_isScrutineering;
        private readonly Func<IDataSetStore, OutingInformation> m_getOutingInformation;
        private IDataSetStore m_pcPrivateStore;
        private readonly bool m_disposeOfPCPrivateAfterUse;

        private OutingSummary m_summary;
        private string m_fastLapsFilename;
        private FastLapsFile m_fastLapsFile;
        private string m_eventFilename;
        private byte[] m_eventFileData;
        private List<byte[]> m_rateInformationData;
        private List<AsyncronouslyOffloadedFile> m_logFileOffloads;
        private Dictionary<EthernetDevice, bool> m_secondaryLoggerReadyStatus = new Dictionary<EthernetDevice, bool>();

        private readonly string m_filePath;

        private List<IOffloadBlob> m_blobs;

        private bool m_oneOrMoreSecondaryLoggersUnavailable;
        private bool m_oneOrMoreSecondaryLoggersCantProvideOutings;
        private bool m_oneOrMoreSecondaryOutingsUnavailable;

        /// <summary>
        /// Constructs a new instance of OffloadOutingJob class.
        /// </summary>
        /// <param name="isPrimary">Whether this outing belongs to the primary logger.</param>
        /// <param name="outing">The <see cref="IOuting"/> to offload.</param>
        /// <param name="decodeJob">The job for decoding the offloaded log files.</param>
        /// <param name="syncData">Synchronization information.</param>
        /// <param name="from">The start of the synchronized time period for which to offload.</param>
        /// <param name="to">The end of the synchronized time period for which to offload.</param>
        /// <param name="writeRawDataSetsToDisk">Specifies whether to write raw datasets to the offload destination.</param>
        /// <param name="device">The device being offloaded.</param>
        /// <param name="getOutingInformation">Function to obtain outing information.</param>
        /// <param name="pcPrivateStore">An already-populated PC Private store</param>
        /// <param name="disposeOfPCPrivateAfterUse">Whether to dispose of the PC Private at the end of offloading.</param>
        /// <param name="setupIdentifier">The setup identifier for the outing being offloaded.</param>
        /// <param name="isScrutineering">Whether the outing being offloaded is scrutineering.</param>
        [SuppressMessage("IDisposableAnalyzers.Correctness", "IDISP004:Don't ignore created IDisposable.", Justification = "Handled by Disposed method.")]
        public OffloadOutingJob(
            bool isPrimary,
            Outing outing,
            DecodeOutingJob decodeJob,
            TimeSyncEntryCollection syncData,
            DateTime from,
            DateTime to,
            bool writeRawDataSetsToDisk,
            EthernetDevice device,
            Func<IDataSetStore, OutingInformation> getOutingInformation,
            IDataSetStore pcPrivateStore,
            bool disposeOfPCPrivateAfterUse,
            Guid setupIdentifier,
            bool isScrutineering,
            OutingSummary summary,
            string filePath)
        {
            IsPrimary = isPrimary;
            Outing = outing;
            m_decodeJob = decodeJob;
            SyncData = syncData;
            m_from = from;
            m_to = to;
            m_writeRawDatasetsToDisk = writeRawDataSetsToDisk;
            m_device = device;
            m_getOutingInformation = getOutingInformation;
            m_pcPrivateStore = pcPrivateStore;
            m_disposeOfPCPrivateAfterUse = disposeOfPCPrivateAfterUse;
            m_setupIdentifier = setupIdentifier;
            m_isScrutineering = isScrutineering;
            m_summary = summary;
            m_filePath = filePath;

            // This is the log source tag, for example "<device key> Offload Outing #7".
            m_source = string.Format(CultureInfo.InvariantCulture, "{0} Offload Outing #{1}", Outing.Device.Key, Outing.OutingNumber);

            // Progress starts at 1, and only a successful completion sets it to 100.
            Progress = 1;
            Status = new OutingStatusInformation(OutingOffloadState.Available);
        }

        /// <summary>
        /// Occurs when the status has changed.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Gets a value indicating whether this outing belongs to the primary logger.
        /// </summary>
        public bool IsPrimary { get; private set; }

        /// <summary>
        /// Gets the <see cref="IOuting"/> to offload.
        /// </summary>
        public Outing Outing { get; private set; }

        /// <summary>
        /// Gets the job for decoding the offloaded log files.
        /// </summary>
        public DecodeOutingJob DecodeJob { get { return m_decodeJob; } }

        /// <summary>
        /// Gets synchronization information.
        /// </summary>
        public TimeSyncEntryCollection SyncData { get; private set; }

        /// <summary>
        /// Cancels offloading.
        /// </summary>
        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Assigned during constructor")]
        protected override void Dispose(bool disposing)
        {
            Log.Add(Severity.Debug, m_source, "Disposing offload outing job.");

            if (disposing && !m_disposed)
            {
                // Cancel runs before the wait handles are closed and buffers cleared, so running
                // work is told to stop before its state goes away.
                Cancel();

                m_offloadUnderway.Close();
                m_secondaryLoggerReady.Close();

                m_fastLapsFile = null;
                m_eventFileData = null;

                if (m_rateInformationData != null)
                {
                    m_rateInformationData.Clear();
                    m_rateInformationData = null;
                }

                if (m_logFileOffloads != null)
                {
                    m_logFileOffloads.Clear();
                    m_logFileOffloads = null;
                }

                if (m_cancellationTokenSource != null)
                {
                    m_cancellationTokenSource.Cancel();
                    m_cancellationTokenSource.Dispose();
                    m_cancellationTokenSource = null;
                }

                CleanUpBlobs();

                // The store is disposed only when this job owns it. A store shared by the caller
                // is just released.
                if (m_disposeOfPCPrivateAfterUse)
                {
                    m_pcPrivateStore.Dispose();
                }
                m_pcPrivateStore = null;

                m_disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Override to perform the operation.
        /// </summary>
        protected override void Run()
        {
            #region Offload, with specific fail cases

            try
            {
                // A secondary job runs twice. The first pass offloads, sets
                // SecondaryOffloadCompletionPending and turns off DisposeAfterRun. The second pass
                // only waits for the shared decode and completes it. OnCompleted fires only on
                // that second pass.
                if (!SecondaryOffloadCompletionPending)
                {
                    OffloadOuting();
                }
                else
                {
                    SecondaryOffloadCompletionPending = false;
                    CompleteOffload();
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                Status = new OutingStatusInformation(OutingError.UnauthorizedAccess);
                Log.Add(Severity.Error, m_source, "UnauthorizedAccessException offloading: " + exception.Message);
            }
            catch (IOException exception)
            {
                // IO failures are reported as AccessDenied, the same as
                // UnauthorizedAccessException. Exception types not listed here leave Run.
                Status = new OutingStatusInformation(OutingError.UnauthorizedAccess);
                Log.Add(Severity.Error, m_source, "IOException offloading: " + exception.Message);
            }
            catch (InvalidDataException exception)
            {
                Status = new OutingStatusInformation(OutingError.InvalidDataError);
                Log.Add(Severity.Error, m_source, "InvalidDataException offloading: " + exception.Message);
            }
            catch (DataAccessException exception)
            {
                Status = new OutingStatusInformation(OutingError.CorruptOffload);
                Log.Add(Severity.Error, m_source, "DataAccessException offloading: " + exception.Message);
            }
            catch (InvalidOperationException exception)
            {
                Status = new OutingStatusInformation(OutingError.DeviceFileReadError);
                Log.Add(Severity.Error, m_source, "InvalidOperationException offloading: " + exception.Message);
            }            
            #endregion

            // If Status.Error is set, then we didn't get all of the way to CompleteOffload.
            // If this is a secondary logger, then we need to bubble the status up and clear out a
            // few other values.
            if (Status.Error != OutingError.None)
            {
                // Clearing the flag on any error makes OnCompleted fire now, so a failed secondary
                // job is not left waiting for a second pass.
                SecondaryOffloadCompletionPending = false;
            }

            // Offload completion has the potential to concurrently execute with both primary and
            // secondary logger loggers, and the secondary may have failed before the primary.  To
            // prevent undefined behavior, we need to separate out the secondary offload job into a
            // wait loop and get it to complete from the main thread.
            if (!SecondaryOffloadCompletionPending)
            {
                // This is skipped while a secondary job still waits for its completion pass, so
                // listeners see exactly one completion for each job.
                OnCompleted(EventArgs.Empty);
                Log.Add(Severity.Debug, m_source, "Completed offload");
            }
        }

        /// <summary>
        /// Raises the <see cref="Job.Aborted"/> event.
        /// </summary>
        protected override void OnAborted(EventArgs e)
        {
            base.OnAborted(e);

            // Blobs are released and the decode job is cancelled when the job is aborted, so that
            // neither outlives the offload.
            CleanUpBlobs();

            if (m_decodeJob != null)
            {
                m_decodeJob.Cancel();
            }
        }

        /// <summary>
        /// Offloads the outing files and starts decoding them.
        /// </summary>
        private void OffloadOuting()
        {
            Log.Add(Severity.Debug, m_source, "Starting offload");
            string rawDataSetsDestinationDirectory = OffloadOptions.GetRawDataSetsStoragePath(m_device);
            // A store passed in at construction skips the PC Private download. OffloadFastLapsFile
            // makes the same check, and it passes once either path has set the store.
            if (m_pcPrivateStore != null || OffloadPCPrivate(rawDataSetsDestinationDirectory))
            {
                m_outingInformation = m_getOutingInformation(m_pcPrivateStore);
                OutingSummary summary = OffloadOutingSummary(rawDataSetsDestinationDirectory);
                if (summary != null)
                {
                    // m_summary must be set before the steps below, because they read its
                    // LoggerSummaries and timing.
                    m_summary = summary;

                    m_cancellationTokenSource = new CancellationTokenSource();
                    CancellationTokenSource cancellationSource = m_cancellationTokenSource;

                    m_fastLapsFilename = OutingFileInfoDecoder.CreateFastLapsFileName(m_outingInformation.OutingNumber, m_isScrutineering);
                    m_fastLapsFile = OffloadFastLapsFile(rawDataSetsDestinationDirectory);

                    m_eventFilename = OutingFileInfoDecoder.CreateEventFileName(m_outingInformation.OutingNumber, m_isScrutineering);
                    m_eventFileData = OffloadEventFile(m_eventFilename, rawDataSetsDestinationDirectory);

                    m_rateInformationData = OffloadRateInformationFiles(rawDataSetsDestinationDirectory);

                    Dictionary<Outing, TimeSyncEntryCollection> secondarySynchronizationData = null;
                    List<FileStampFileEntry> filestampRestriction = null;
                    // The primary reads sync data to find secondary outings. A secondary instead
                    // reads filestamps to limit which of its files fall inside the primary's time
                    // range.
                    if (IsPrimary)
                    {
                        secondarySynchronizationData = OffloadSyncData(rawDataSetsDestinationDirectory);
                    }
                    else
                    {
                        filestampRestriction = OffloadFileStamps(rawDataSetsDestinationDirectory);
                    }

                    // Queue offload requests for all of the logger data files in the outing, and execute them on a
                    // background task.  
                    m_logFileOffloads = QueueLogFileOffloads(rawDataSetsDestinationDirectory, filestampRestriction, cancellationSource);

                    // Null means nothing was queued, and the job ends without creating blobs or
                    // starting a decode.
                    if (m_logFileOffloads != null)
                    {
                        Log.Add(Severity.Debug, m_source, "Creating offload blobs");
                        ProgressMessage = OffloadResources.Progress_CreatingBlobs;
                        m_blobs = m_device.MetadataDeviceContext.CreateOffloadBlobs(m_summary.OutingNumber, m_summary.StartTime, m_summary.Duration, m_summary.SetupIdentifer).ToList();
                        // Each blob's remoting lease is sponsored so that the remote object stays
                        // alive while the job holds it. CleanUpBlobs unregisters the sponsor
                        // before disposing the blob.
                        foreach (IOffloadBlob blob in m_blobs)
                        {
                            blob.GetLifetimeServiceAsILease()?.Register(m_sponsor);
                        }
                        Log.Add(Severity.Debug, m_source, "Created {0} offload blobs", m_blobs.Count);

                        ProgressMessage = OffloadResources.Progress_PreparingToDecode;

                        // Only the primary creates a decode job. A secondary uses the one passed
                        // to its constructor, and its handlers are attached below in either case.
                        if (IsPrimary)
                        {
                            DateTime primaryStartTime = summary.StartTime;
                            // Duration is read as seconds. For example, a 14:00:00 start with
                            // Duration 900 gives an end time of 14:15:00.
                            DateTime primaryEndTime = primaryStartTime + TimeSpan.FromSeconds(summary.Duration);
                            m_decodeJob = Outing.DecodeService.CreateDecodeJob(
                                this,
                                Outing,
                                secondarySynchronizationData,
                                primaryStartTime,
                                primaryEndTime,
                                m_filePath);
                        }
                        // The handlers are attached before OffloadUnderway is signalled, so jobs
                        // woken by it see a decode job that already forwards status and progress.
                        // On the early-exit paths above, the handle is never signalled.
                        m_decodeJob.StatusChanged += m_decodeJob_StatusChanged;
                        m_decodeJob.ProgressChanged += m_decodeJob_ProgressChanged;
                        m_decodeJob.ProgressMessageChanged += m_decodeJob_ProgressMessageChanged;

                        // The outing is now being decoded, thus signal other outing offload jobs
                        // on this device (if scrutineering, this may include cached outings) that
                        // the current outing is complete and thus they can proceed.
                        m_offloadUnderway.Set();
                        if (IsPrimary)
                        {                            
                            CompleteOffload();
                        }
                        else
                        {
                            SecondaryOffloadCompletionPending = true;
                            DisposeAfterRun = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is a secondary offload job where primary completion is pending.
        /// </summary>
        internal bool SecondaryOffloadCompletionPending { get; private set; }

        /// <summary>
        /// Gets the status of the offload.
        /// </summary>
        public OutingStatusInformation Status
        {
            get { return m_offloadStatus; }

            private set
            {
                // The event fires only when the status value changes. Assigning an equal status
                // raises nothing and leaves ProgressMessage alone. A real change always clears
                // ProgressMessage after listeners have been notified.
                if (!value.Equals(m_offloadStatus))
                {
                    m_offloadStatus = value;
                    OnStatusChanged();
                    ProgressMessage = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="EthernetDevice"/> who's <see cref="Outing"/> is being offloaded.
        /// </summary>
        internal EthernetDevice Device { get { return m_device; } }

        /// <summary>
        /// Gets the setup identifier for the <see cref="Outing"/> being offloaded.
        /// </summary>
        internal Guid SetupIdentifier { get { return m_setupIdentifier; } }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Outing"/> being offloaded is scrutineering.
        /// </summary>
        internal bool IsScrutineering { get { return m_isScrutineering; } }

        /// <summary>
        /// Gets the setup's PC Private store.
        /// </summary>
        internal IDataSetStore PCPrivateStore { get { return m_pcPrivateStore; } }

        /// <summary>
        /// Gets the offloaded <see cref="OutingInformation"/>.
        /// </summary>
        internal OutingInformation OutingInformation { get { return m_outingInformation; } }

        /// <summary>
        /// Gets the offloaded <see cref="OutingSummary"/>.
        /// </summary>
        internal OutingSummary OutingSummary { get { return m_summary; } }

        /// <summary>
        /// Gets the offloaded fast laps filename.
        /// </summary>
        internal string FastLapsFilename { get { return m_fastLapsFilename; } }

        /// <summary>
        /// Gets the offloaded fast lap data.
        /// </summary>
        internal FastLapsFile FastLapsFile { get { return m_fastLapsFile; } }

        /// <summary>
        /// Gets the offloaded event log filename.
        /// </summary>
        internal string EventFilename { get { return m_eventFilename; } }

        /// <summary>
        /// Gets the offloaded event log file data.
        /// </summary>
        internal byte[] EventFileData { get { return m_eventFileData; } }

        /// <summary>
        /// Gets the offloaded rate information log file data.
        /// </summary>
        internal List<byte[]> RateInformationData { get { return m_rateInformationData; } }

        /// <summary>
        /// Gets the offloaded log file data.
        /// </summary>
        internal List<AsyncronouslyOffloadedFile> LogFileOffloads { get { return m_logFileOffloads; } }

        /// <summary>
        /// Gets the generated offload blobs.
        /// </summary>
        internal List<IOffloadBlob> Blobs { get { return m_blobs; } }

        /// <summary>
        /// Gets the handle signaled when offload activity is underway.
        /// </summary>
        internal WaitHandle OffloadUnderway { get { return m_offloadUnderway; } }

        /// <summary>
        /// Completes the offload.
        /// </summary>
        private void CompleteOffload()
        {
            Log.Add(Severity.Debug, m_source, "Completing offload");
            if (m_decodeJob != null)
            {
                // This blocks with no timeout until the decode job either completes or is
                // cancelled.
                WaitHandle.WaitAny(new WaitHandle[] { m_decodeJob.Complete, m_decodeJob.CanceledHandle });
                m_decodeJob.StatusChanged -= m_decodeJob_StatusChanged;
                m_decodeJob.ProgressChanged -= m_decodeJob_ProgressChanged;
                m_decodeJob.ProgressMessageChanged -= m_decodeJob_ProgressMessageChanged;

                // A null Result means the decode failed or was cancelled. The branches below pick
                // the status from the decode's exception or status.
                DecodeOutingJobResult decodeJobResult = (DecodeOutingJobResult)m_decodeJob.Result;
                if (decodeJobResult != null )
                {
                    bool deleted = false;

                    // An outing is deleted from the device only when every secondary outing was
                    // found, the option is on, and the summary doesn't already mark it deleted.
                    if (!m_oneOrMoreSecondaryOutingsUnavailable)
                    {
                        if (m_device.ParentService.OffloadOptions.DeleteOutingsOnOffload && !m_summary.IsDeleted)
                        {
                            deleted = true;
                            if (!DeleteFromDevice())
                            {
                                Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.FailedToDeleteOuting);
                            }
                        }
                    }
                    else if (Status.Error == OutingError.None)
                    {
                        // If several conditions were seen, an unavailable logger is reported
                        // first, then a logger that can't provide outings, then a missing outing.
                        if (m_oneOrMoreSecondaryLoggersUnavailable)
                        {
                            Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingSecondaryLogger);
                        }
                        else if (m_oneOrMoreSecondaryLoggersCantProvideOutings)
                        {
                            Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.SecondaryLoggerCantProvideOutings);
                        }
                        else
                        {
                            Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingSecondaryOuting);
                        }
                    }

                    // A Warned status still produces a Result and 100% progress. Only a clean
                    // status is promoted to Done.
                    if (Status.Error == OutingError.None || Status.State == OutingOffloadState.OffloadedWithWarning)
                    {
                        if (Status.Error == OutingError.None)
                        {
                            Status = new OutingStatusInformation(OutingOffloadState.Offloaded);
                        }
                        Result = new OffloadOutingJobResult(decodeJobResult.FilePath, m_outingInformation, deleted);
                        Progress = 100;
                    }
                }
                else if ((m_decodeJob.Exception != null) && (!(m_decodeJob.Exception is JobCanceledException)))
                {
                    Log.Add(Severity.Error, m_source, "Decode aborted on error: " + m_decodeJob.Exception.Message);
                    // This is an exact type comparison, so types derived from
                    // NotConnectedException fall through to the decode job's own status.
                    if (m_decodeJob.Exception.GetType() == typeof(NotConnectedException))
                    {
                        Status = new OutingStatusInformation(OutingError.NotConnected);
                    }
                    else
                    {
                        Status = m_decodeJob.Status;
                    }
                }
                else
                {
                    Status = m_decodeJob.Status;
                }

                // Cancelling here stops the background log file task if it is still running.
                // Dispose checks for null because the source is cleared afterwards.
                if (m_cancellationTokenSource != null)
                {
                    m_cancellationTokenSource.Cancel();
                    m_cancellationTokenSource.Dispose();
                    m_cancellationTokenSource = null;
                }
                // Clearing the job makes the decode event handlers ignore any events that are
                // raised late.
                m_decodeJob = null;

                Log.Add(Severity.Debug, m_source, "Completed offload");
            }
        }

        /// <summary>
        /// Offloads and decodes the PC Private dataset for this <see cref="Outing"/>.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>True if the dataset was identified, offloaded and decoded correctly otherwise false.</returns>
        private bool OffloadPCPrivate(string rawDataSetsDestinationDirectory)
        {
            bool pcPrivateDataSetDecoded = false;

            string pcPrivateSummaryFileName = OutingFileInfoDecoder.CreatePCPrivateSummaryFileName(m_isScrutineering);
            Log.Add(Severity.Debug, m_source, "Offloading PC Private Summary file {0}", m_setupIdentifier.ToString("B"));
            OutingError fileOffloadStatus = OffloadFile(pcPrivateSummaryFileName, true, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] pcPrivateSummaryFileData);
            if (fileOffloadStatus == OutingError.None)
            {
                // Null data means the read failed without an error status. An empty array is a
                // separate case and is logged separately.
                if (pcPrivateSummaryFileData != null)
                {
                    Log.Add(Severity.Debug, m_source, "Offloaded PC Private Summary file");
                    if (pcPrivateSummaryFileData.Length > 0)
                    {
                        Log.Add(Severity.Debug, m_source, "Decoding PC Private Summary file");
                        string pcPrivateFileName = ExtractPCPrivateNameFromSummary(pcPrivateSummaryFileData);
                        Log.Add(Severity.Debug, m_source, "Decoded PC Private Summary file");
                        if (!string.IsNullOrEmpty(pcPrivateFileName))
                        {
                            Log.Add(Severity.Debug, m_source, "Offloading PC Private {0}", m_setupIdentifier.ToString("B"));
                            string filename = OutingFileInfoDecoder.CreatePCPrivateFileName(pcPrivateFileName, m_isScrutineering);
                            fileOffloadStatus = OffloadFile(filename, true, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] pcPrivateFileData);
                            if (fileOffloadStatus == OutingError.None)
                            {
                                if (pcPrivateFileData != null)
                                {
                                    Log.Add(Severity.Debug, m_source, "Offloaded PC Private '{0}' {1}", pcPrivateFileName, GetFileSizeString(pcPrivateFileData));
                                    if (pcPrivateFileData.Length > 0)
                                    {
                                        Log.Add(Severity.Debug, m_source, "Storing PC Private");
                                        if (UpdatePCPrivateCache(pcPrivateFileData, out IDataSetStore dataSetStore))
                                        {
                                            pcPrivateDataSetDecoded = true;
                                            m_pcPrivateStore = dataSetStore;
                                            Log.Add(Severity.Debug, m_source, "Stored PC Private");
                                        }
                                        else
                                        {
                                            Log.Add(Severity.Error, m_source, "Corrupt metadata offloaded from box");
                                        }
                                    }
                                    else
                                    {
                                        Log.Add(Severity.Error, m_source, "PC Private file '{0}' for setup {1} is empty", pcPrivateFileName, m_setupIdentifier.ToString("B"));
                                    }
                                }
                                else
                                {
                                    Log.Add(Severity.Error, m_source, "Failed to obtain PC Private file '{0}' for setup {1}", pcPrivateFileName, m_setupIdentifier.ToString("B"));
                                }
                            }
                            else
                            {
                                Status = new OutingStatusInformation(fileOffloadStatus);
                            }
                        }
                        else
                        {
                            Log.Add(Severity.Error, m_source, "Device does not contain definiton for setup: {0}", m_setupIdentifier.ToString("B"));
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Error, m_source, "PC Private Summary file is empty");
                    }
                }
                else
                {
                    Log.Add(Severity.Error, m_source, "Failed to obtain PC Private Summary file");
                }
            }
            else
            {
                Status = new OutingStatusInformation(fileOffloadStatus);
            }

            // Every failure path ends here, so listeners finally see CommandFailure. Any more
            // specific status set above has already raised its own StatusChanged.
            if (!pcPrivateDataSetDecoded)
            {
                // PC Private DataSet could have been corrupt in some way.
                Status = new OutingStatusInformation(OutingError.DeviceFileReadError);
                Cancel();
            }

            return pcPrivateDataSetDecoded;
        }

        private bool UpdatePCPrivateCache(byte[] buffer, out IDataSetStore store)
        {
            bool success = false;
            store = null;

            PCPrivateDataSetCache pcPrivateCache = m_device.ParentService.PCPrivateDataSetCache;
            try
            {
                // If the setup is already cached, the cached copy is used and the downloaded
                // buffer is ignored.
                if (pcPrivateCache.TryOpenDataSetRead(m_setupIdentifier, out Stream stream))
                {
                    Log.Add(Severity.Debug, m_source, "PC Private for setup {0} already exists in cache", m_setupIdentifier.ToString("B"));
                    try
                    {
                        store = DataSetStoreOperations.GetPCPrivateDataSetStore(stream);
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                    success = true;
                }
                else
                {
                    Log.Add(Severity.Debug, m_source, "Adding PC Private for setup {0} to cache", m_setupIdentifier.ToString("B"));
                    // A new cache entry is written first and then read back through the same
                    // stream to build the store.
                    using (stream = pcPrivateCache.OpenDataSetCreate(m_setupIdentifier))
                    {
                        stream.Write(buffer, 0, buffer.Length);
                        store = DataSetStoreOperations.GetPCPrivateDataSetStore(stream);
                    }
                    success = true;
                }
            }
            catch (FileFormatException)
            {
                // Old cached data set was corrupt, remove it and force refresh.
                pcPrivateCache.Remove(m_setupIdentifier);
                // After a corrupt cache entry is removed, this call still fails. A later offload
                // writes a new copy.
                store = null;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Extracts the name from the PC Private Summary UTF8 file for the <see cref="Setup"/> of the expected <see cref="SetupIdentifier"/>.
        /// </summary>
        /// <param name="buffer">Full file data array.</param>
        /// <returns></returns>
        private string ExtractPCPrivateNameFromSummary(byte[] buffer)
        {
            string privateName = null;

            // A separator array with no strings makes Split use white space as the delimiter.
            // Names or identifiers that contain spaces therefore split into extra tokens.
            string[] setupLines = System.Text.Encoding.ASCII.GetString(buffer).Replace('\r', ' ').Replace('\n', ' ').Split(new string[] { }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // The tokens are read as groups of three, with the setup GUID as the third token
                // and the PC Private name just before it. For tokens [x, nameA, guidA, y, nameB,
                // guidB], indices 2 and 5 are compared. Any third token that is not a GUID ends
                // the search with a FormatException.
                for (int i = 2; i < setupLines.Length; i += 3)
                {
                    Guid id = new Guid(setupLines[i]);
                    if (m_setupIdentifier == id)
                    {
                        privateName = setupLines[i - 1];
                        Log.Add(Severity.Debug, m_source, "PC Private for setup {0} is contained in file '{1}'", m_setupIdentifier.ToString("B"), privateName);
                        break;
                    }
                }
            }
            catch (FormatException exception)
            {
                Log.Add(Severity.Error, m_source, "Failed to decode PC Private Summary file: {0}", exception.ToString());
                Cancel();
            }

            // Null is returned when no group matches the setup identifier, and also after a
            // FormatException.
            return privateName;
        }

        /// <summary>
        /// Offloads and decodes the outing summary.  This includes the raw outingSummary as well as exrapolated data from it.
        /// </summary>
        /// <returns>The <see cref="OutingSummary"/> representing the outing requested.</returns>
        private OutingSummary OffloadOutingSummary(string rawDataSetsDestinationDirectory)
        {
            OutingSummary retVal = null;
            string outingSummaryFilename = OutingFileInfoDecoder.CreateSummaryFileName(m_isScrutineering);
            Log.Add(Severity.Debug, m_source, "Offloading summary file");
            OutingError fileOffloadStatus = OffloadFile(outingSummaryFilename, true, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] outingSummaryFileData);
            if (fileOffloadStatus == OutingError.None)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded summary file");
                // A null or empty summary without an error status returns null. It sets no status
                // and does not cancel.
                if ((outingSummaryFileData != null) && (outingSummaryFileData.Length > 0))
                {
                    Log.Add(Severity.Debug, m_source, "Decoding summary file");
                    IList<OutingSummary> outingSummaries = OutingFileInfoDecoder.Decode(outingSummaryFileData);
                    if (outingSummaries != null)
                    {
                        Log.Add(Severity.Debug, m_source, "Decoded summary file");
                        // The summary file can list several outings, so only the entry with this
                        // outing number is used.
                        retVal = outingSummaries.FirstOrDefault(s => s.OutingNumber == m_outingInformation.OutingNumber);
                        if (retVal != null)
                        {
                            foreach (OutingLoggerSummary loggerSummary in retVal.LoggerSummaries)
                            {
                                // Any logger with an inverted file range cancels the whole outing,
                                // so QueueLogFileOffloads never sees a range where First is
                                // greater than Last.
                                if (loggerSummary.FirstFileNumber > loggerSummary.LastFileNumber)
                                {
                                    // First file in one or more of the loggers that generated data for this outing was after the last file
                                    // number.  In the past this was a due to box logic, but it could also be because of a cache resulting
                                    // in inconsistent data in our outing summary.
                                    Status = new OutingStatusInformation(OutingError.CorruptOffload);
                                    Cancel();
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Status = new OutingStatusInformation(OutingError.SummaryFileIncorrect);
                            Log.Add(Severity.Error, m_source, "Outing #{0} not present in outing summary file", m_outingInformation.OutingNumber);
                            // Both the fresh summary and the one held from construction are
                            // written for comparison, but only when raw dataset writing is
                            // enabled.
                            WriteRawDataSetToDisk(outingSummaryFilename, outingSummaryFileData, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory);
                            WriteRawDataSetToDisk(s_originalSummaryFileName, m_summary.OriginalOutingSummaryDataSet, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory);
                            Cancel();
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Error, m_source, "Failed to decode outing summary file (OutingFileInfoDecoder.Decode(..) returned null)");
                        Cancel();
                    }
                }
            }
            else
            {
                Status = new OutingStatusInformation(fileOffloadStatus);
                Cancel();
            }

            return retVal;
        }

        /// <summary>
        /// Offloads the event .log file data.
        /// </summary>
        /// <param name="eventFilename">The filename of the file to offload.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>The offloaded byte data.</returns>
        private byte[] OffloadEventFile(string eventFilename, string rawDataSetsDestinationDirectory)
        {
            CurrentFile = OffloadResources.Events;
            Log.Add(Severity.Debug, m_source, "Offloading event file '{0}'", eventFilename);
            OffloadFile(eventFilename, false, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] eventFileData);
            if (eventFileData != null)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded event file '{0}' {1}", eventFilename, GetFileSizeString(eventFileData));
            }
            else
            {
                Log.Add(Severity.Info, m_source, "The event file '{0}' could not be offloaded, the file may not exist. This does not necessarily indicate an error.", eventFilename);
            }
            CurrentFile = null;
            return eventFileData;
        }

        /// <summary>
        /// Offloads rate information log filedata.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>A <see cref="List{T}"/> containing the offloaded byte data for each rate information log file.</returns>
        private List<byte[]> OffloadRateInformationFiles(string rawDataSetsDestinationDirectory)
        {
            CurrentFile = OffloadResources.RateInfo;
            List<byte[]> rateLogFilesData = new List<byte[]>();
            // One entry is added for each logger summary, in the same order, and a missing file
            // adds null. Index i therefore always matches LoggerSummaries[i].
            foreach (OutingLoggerSummary logger in m_summary.LoggerSummaries)
            {
                string rateFilename = OutingFileInfoDecoder.CreateRateFileName(logger.LoggerNumber, m_outingInformation.OutingNumber, m_isScrutineering);
                byte[] rateLogData = OffloadRateInformationFile(rateFilename, rawDataSetsDestinationDirectory);
                rateLogFilesData.Add(rateLogData);
            }
            CurrentFile = null;
            return rateLogFilesData;
        }

        /// <summary>
        /// Offloads a rate information log file and returns the file data.
        /// </summary>
        /// <param name="rateFilename">The filename of the log file to offload.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>The offloaded byte data.</returns>
        private byte[] OffloadRateInformationFile(string rateFilename, string rawDataSetsDestinationDirectory)
        {
            Log.Add(Severity.Debug, m_source, "Offloading rate file '{0}'", rateFilename);
            OffloadFile(rateFilename, true, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] rateData);
            if (rateData != null)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded rate file '{0}' {1}", rateFilename, GetFileSizeString(rateData));
            }
            else
            {
                Log.Add(Severity.Error, m_source, "The rate file '{0}' could not be offloaded, the file may not exist.", rateFilename);
            }
            return rateData;
        }

        /// <summary>
        /// Offloads multiple sync log files and returns a dictionary containing the contents of each file.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>A <see cref="Dictionary{TKey, TValue}"/></returns>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Majority of failures are handled currently there are some root causes that should be fixed.")]
        private Dictionary<Outing, TimeSyncEntryCollection> OffloadSyncData(string rawDataSetsDestinationDirectory)
        {
            CurrentFile = OffloadResources.SyncData;
            Dictionary<Outing, TimeSyncEntryCollection> secondarySynchronizationData = new Dictionary<Outing, TimeSyncEntryCollection>();

            string syncDatafilename = OutingFileInfoDecoder.CreateSyncDataFileName(m_isScrutineering);
            Log.Add(Severity.Debug, m_source, "Offloading Sync Data file");
            OffloadFile(syncDatafilename, false, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] offloadData);
            // If there is no sync file, an empty dictionary is returned, so the primary's decode
            // has no secondary outings.
            if (offloadData != null) // If null, it means the log did not exist, and thus this should be considered a secondary logger.
            {
                Log.Add(Severity.Debug, m_source, "Primary logger detected");

                // A .info file will contain multiple entries, some (or none) of which will be
                // filtered out by the following operation.
                SyncDataFile syncData = SyncDataFile.Decode(offloadData);
                if (syncData != null)
                {
                    List<SyncData> syncs = syncData.Entries != null
                        ? syncData.Entries
                            .Where(sd => sd.OutingNumber == m_outingInformation.OutingNumber)
                            .ToList()
                        : null;
                    if (syncs != null && syncs.Any())
                    {
                        Log.Add(Severity.Debug, m_source, "Found {0} secondary logger sync entries", syncs.Count);

                        ProgressMessage = OffloadResources.Progress_DetectingSecondaryOutings;

                        foreach (SyncData sync in syncs)
                        {
                            // Check for a secondary logger based on matching serial number, name, and IP address.
                            if (GetSecondaryLogger(sync, out EthernetDevice secondaryLogger))
                            {
                                Outing secondaryLoggerOuting = (Outing)secondaryLogger.OffloadService.Outings.FirstOrDefault(o => o.OutingNumber == sync.RemoteOuting);
                                if (secondaryLoggerOuting != null)
                                {
                                    Log.Add(Severity.Debug, m_source, "Found secondary logger {0} #{1} outing {2}", sync.Name, sync.SerialNumber, sync.RemoteOuting);

                                    TimeSyncEntryCollection syncDataForBaseStation = null;
                                    // Several sync entries can point to the same secondary outing,
                                    // and their points are collected into one collection for that
                                    // outing.
                                    if (!secondarySynchronizationData.TryGetValue(secondaryLoggerOuting, out syncDataForBaseStation))
                                    {
                                        syncDataForBaseStation = new TimeSyncEntryCollection();
                                        secondarySynchronizationData.Add(secondaryLoggerOuting, syncDataForBaseStation);
                                    }

                                    // Each point pairs the secondary logger's time with the
                                    // primary's time, both as PDS ticks.
                                    syncDataForBaseStation.Add(new TimeSyncEntry(sync.RemoteTime.ToPdsTicks(), sync.PrimeTime.ToPdsTicks()));
                                }
                                else
                                {
                                    // Any missing secondary outing sets this flag, which blocks
                                    // deletion of the outing from the device in CompleteOffload.
                                    m_oneOrMoreSecondaryOutingsUnavailable = true;
                                    Log.Add(Severity.Warning, m_source, "Failed to find secondary logger {0} #{1} outing {2}", sync.Name, sync.SerialNumber, sync.RemoteOuting);
                                }
                            }
                            else
                            {
                                // Determine if the device was unavailable (like, it wasn't in range) or if
                                // it was unable to provide outings.  The latter condition is believed to be
                                // caused by a hardware firmware issue, and also by an early development
                                // platform issue.  The UI does not expose the early development platform (User)
                                // devices anymore, but when they are encountered the available is returned false.

                                if (secondaryLogger == null ||
                                    secondaryLogger.State == DeviceStateType.Disconnected)
                                {
                                    // A null device or a disconnected one counts as unavailable. A
                                    // connected device that still failed the ready check counts as
                                    // unable to provide outings.
                                    m_oneOrMoreSecondaryLoggersUnavailable = true;
                                }
                                else
                                {
                                    m_oneOrMoreSecondaryLoggersCantProvideOutings = true;
                                }
                                m_oneOrMoreSecondaryOutingsUnavailable = true;
                            }
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Error, m_source, "Failed to decode sync data");
                }
            }
            CurrentFile = null;
            return secondarySynchronizationData;
        }

        /// <summary>
        /// Offloads and decodes the FastLap information for an <see cref="Outing"/>.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>The decoded fast lap information.</returns>
        private FastLapsFile OffloadFastLapsFile(string rawDataSetsDestinationDirectory)
        {
            FastLapsFile fastLapsFile = null;

            if (m_pcPrivateStore != null || OffloadPCPrivate(rawDataSetsDestinationDirectory))
            {
                LoggedChannelsDataSet logChannelInfoDataSet = new LoggedChannelsDataSet(m_pcPrivateStore, IsScrutineering);
                // Fast laps are decoded only when the logged channels dataset reports at least one
                // logger, and that count is passed to the decoder.
                if (logChannelInfoDataSet?.MaxLoggers > 0)
                {
                    CurrentFile = OffloadResources.FastLap;
                    Log.Add(Severity.Debug, m_source, "Offloading fast lap info");

                    OffloadFile(m_fastLapsFilename, false, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] fastLapFileData);
                    if (fastLapFileData != null)
                    {
                        Log.Add(Severity.Debug, m_source, "Fast lap info detected");
                        using (MemoryStream fileData = new MemoryStream(fastLapFileData))
                        {
                            // The byte order follows the device's IsLittleEndian setting.
                            fastLapsFile = FastLapsFile.Decode(new ByteReader(fileData, m_device.IsLittleEndian), logChannelInfoDataSet.MaxLoggers);
                        }

                        if (fastLapsFile != null)
                        {
                            Log.Add(Severity.Debug, m_source, "Decoded fast lap info");
                        }
                        else
                        {
                            Log.Add(Severity.Error, m_source, "Failed to decode fast lap info");
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Debug, m_source, "Fast lap info not found");
                    }
                }
            }

            CurrentFile = null;
            return fastLapsFile;
        }

        /// <summary>
        /// Gets the secondary logger associated with a given loggers' synchronization data.
        /// </summary>
        /// <param name="sync">The sync data to get a logger for.</param>
        /// <param name="secondaryLogger">The secondary logger.</param>
        /// <returns>True if the secondary logger is located otherwise false.</returns>
        private bool GetSecondaryLogger(SyncData sync, out EthernetDevice secondaryLogger)
        {
            bool matchedSecondaryLogger = false;

            // Create devices if they do not already exist referenced by our synchronization data.
            ((OffloadService)m_device.OffloadService).EnsureSecondaryLoggerDevicesAreCreated(new SyncData[] { sync });

            // The device is looked up by the name, address and serial from the sync entry. The
            // call above makes sure a device object exists for that entry first.
            secondaryLogger = m_device.ParentService.Devices.GetSecondaryLogger(sync.Name, sync.Address, sync.SerialNumber);

            if (secondaryLogger != null)
            {
                if (WaitForSecondaryLoggerToBeReady(sync, secondaryLogger))
                {
                    matchedSecondaryLogger = true;
                }
            }
            else
            {
                Log.Add(Severity.Warning, m_source, "Failed to find secondary logger {0} #{1} with IP address {2}", sync.Name, sync.SerialNumber, sync.Address);
            }

            return matchedSecondaryLogger;
        }

        /// <summary>
        /// Waits for a secondary logger to be ready by checking dictionary of secondary LoggerD to ready state.
        /// If not then waiting for said secondary logger to indicate its offload service changed.
        /// </summary>
        /// <param name="sync">The sync data to get a logger for.</param>
        /// <param name="secondaryLogger">The secondary logger.</param>
        /// <returns>True if matching secondary logger is ready otherwise false.</returns>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Possible race condition when waiting for logger to change status.")]
        private bool WaitForSecondaryLoggerToBeReady(SyncData sync, EthernetDevice secondaryLogger)
        {
            bool matchedSecondaryLogger = false;

            // The result is cached for each secondary device, including a not-ready result. A
            // device listed in several sync entries is therefore waited on at most once per job.
            if (!m_secondaryLoggerReadyStatus.TryGetValue(secondaryLogger, out matchedSecondaryLogger))
            {
                // The event is shared by all secondary devices, so it is reset before each new
                // one. Otherwise a Set from an earlier device would end this wait at once.
                m_secondaryLoggerReady.Reset();
                Log.Add(Severity.Debug, m_source, "Checking status of secondary logger {0} #{1}...", sync.Name, sync.SerialNumber);
                IOffloadService offloadService = secondaryLogger.OffloadService;
                if (offloadService != null)
                {
                    if (secondaryLogger.State == DeviceStateType.Disconnected)
                    {
                        // Race condition because of defect in ethernet logger is causing this.  So, assume 
                        // it will be created by the time a timeout elapses.
                        Log.Add(Severity.Warning, m_source, "Secondary logger has offload service, but state is disconnected");
                    }

                    // This can set the event synchronously, or attach a StateChanged handler that
                    // sets it later.
                    WaitForSecondaryOutingsToBeDetected(offloadService);

                    // Wait for secondary logger to be available, times out after the given time.
                    matchedSecondaryLogger = m_secondaryLoggerReady.WaitOne(s_secondaryLoggerReadyWaitTimeMs);
                    // The wait lasts at most 10000 ms for each distinct device, and the devices
                    // are checked one after another. Three unreachable secondaries can add about
                    // 30 s to the offload.
                    if (matchedSecondaryLogger)
                    {
                        Log.Add(Severity.Debug, m_source, "Secondary logger {0} #{1} ready", sync.Name, sync.SerialNumber);
                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_source, "Secondary logger {0} #{1} not ready", sync.Name, sync.SerialNumber);
                    }
                }
                else
                {
                    // Wait for secondary logger to be ready, it is assumed that the opening port and
                    // detection of outings occurs within a small time period (they do not require users
                    // to manuallay operate a logger for example).
                    Log.Add(Severity.Debug, m_source, "Waiting for secondary logger {0} #{1} offload service to initialize...", sync.Name, sync.SerialNumber);
                    // The handler is attached before OffloadService is read again. A service
                    // created after that read raises the event. A service created before the
                    // handler was attached raises nothing, so the wait runs to its timeout.
                    secondaryLogger.OffloadServiceChanged += this.secondaryLogger_OffloadServiceChanged;

                    // Potential race condition if secondary logger has started.
                    bool racedToUpdate = secondaryLogger.OffloadService != null;

                    matchedSecondaryLogger = m_secondaryLoggerReady.WaitOne(s_secondaryLoggerReadyWaitTimeMs);

                    if (racedToUpdate && !matchedSecondaryLogger)
                    {
                        Log.Add(Severity.Error, m_source, "Race condition detected waiting for secondary logger offload service");
                    }

                    // The handler is detached whether or not the wait succeeded, so later service
                    // changes do not set the shared event.
                    secondaryLogger.OffloadServiceChanged -= this.secondaryLogger_OffloadServiceChanged;
                    if (matchedSecondaryLogger)
                    {
                        Log.Add(Severity.Debug, m_source, "Secondary logger {0} #{1} initialized", sync.Name, sync.SerialNumber);
                    }
                    else
                    {
                        if (secondaryLogger.State == DeviceStateType.Disconnected)
                        {
                            if(secondaryLogger.OffloadService != null)
                            {
                                Log.Add(Severity.Error, m_source, "Secondary device disconnected but offload service exists");
                            }

                            DeviceKey key = secondaryLogger.Key;
                            Log.Add(Severity.Debug, m_source, "Secondary device is: (Device Name: '{0}', Metadata Name: '{1}', Metafile Name: '{2}', Project Name: '{3}', #{4})", key.DeviceName, key.MetadataName, key.MetafileName, key.ProjectName, key.SerialNumber);

                            m_device.ParentService.Devices.DumpDevices();
                            m_device.ParentService.Devices.CheckForDuplicates(sync.Name, sync.SerialNumber);
                            m_device.ParentService.Devices.CheckInstance(secondaryLogger);
                            Log.Add(Severity.Warning, m_source, "Secondary logger {0} #{1} is not connected", sync.Name, sync.SerialNumber);
                        }
                        else
                        {
                            Log.Add(Severity.Warning, m_source, "Secondary logger {0} #{1} outings unavailable", sync.Name, sync.SerialNumber);
                        }
                    }
                }

                m_secondaryLoggerReadyStatus[secondaryLogger] = matchedSecondaryLogger;
            }

            return matchedSecondaryLogger;
        }
        /// <summary>
        /// Only Idle (the outings have been listed) counts as ready. Any other state defers
        /// the Set to offloadService_StateChanged.
        /// </summary>
        private void WaitForSecondaryOutingsToBeDetected(IOffloadService offloadService)
        {
            // Check that outings are available on secondary logger.
            if (offloadService.State == OffloadServiceState.Idle)
            {
                // A refresh happens only when no outings are listed, so an existing list is reused
                // even if it is stale.
                if (!offloadService.Outings.Any())
                {
                    Log.Add(Severity.Debug, m_source, "Refreshing secondary logger outings...");
                    offloadService.Refresh(true);
                }
            }

            // NB. The refresh(True) operation above is synchronous, which
            // means we are potentially already updated.
            if (offloadService.State == OffloadServiceState.Idle)
            {
                Log.Add(Severity.Debug, m_source, "Secondary logger ready");
                m_secondaryLoggerReady.Set();
            }
            else
            {
                Log.Add(Severity.Debug, m_source, "Waiting for secondary logger outings to be detected...");
                offloadService.StateChanged += offloadService_StateChanged;
            }
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Wrong")]
        private void secondaryLogger_OffloadServiceChanged(object sender, EventArgs e)
        {
            EthernetDevice device = (EthernetDevice)sender;
            if(device.OffloadService != null)
            {
                WaitForSecondaryOutingsToBeDetected(device.OffloadService);
            }
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Wrong")]
        private void offloadService_StateChanged(object sender, EventArgs e)
        {
            OffloadService offloadService = (OffloadService)sender;
            if (offloadService.State == OffloadServiceState.Idle)
            {
                // The handler removes itself on the first ready state, so it sets the event at
                // most once for each subscription.
                offloadService.StateChanged -= offloadService_StateChanged;
                Log.Add(Severity.Debug, m_source, "Secondary logger now ready");
                m_secondaryLoggerReady.Set();
            }
        }

        /// <summary>
        /// Offloads and decodes the filestamp information.
        /// <para/>
        /// Filestamp data contains timestamps for each .log file so that this can be compared to determine the primary logger
        /// outing's log file creation times.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <returns>The primary logger outing's decoded filestamp data, which includes log file creation times.</returns>
        private List<FileStampFileEntry> OffloadFileStamps(string rawDataSetsDestinationDirectory)
        {
            CurrentFile = OffloadResources.Filestamps;
            List<FileStampFileEntry> retVal = new List<FileStampFileEntry>();
            string fileStampFileName = OutingFileInfoDecoder.CreateFileStampFileName(m_isScrutineering);
            Log.Add(Severity.Debug, m_source, "Offloading filestamp data");
            if (OffloadFile(fileStampFileName, false, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, out byte[] offloadData) == OutingError.None && offloadData != null)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded filestamp data");
                FileStampFile fileStampData = FileStampFile.Decode(System.Text.Encoding.ASCII.GetString(offloadData));
                if (fileStampData != null)
                {
                    // Files created at or after m_to are excluded. A null Entries collection gives
                    // null, which removes the file restriction.
                    retVal = fileStampData.Entries != null ? fileStampData.Entries.Where(fs => fs.OutingNumber == m_outingInformation.OutingNumber && fs.CreateTime < m_to).ToList() : null;
                    if (retVal != null)
                    {
                        // The entries are assumed to be in ascending CreateTime order. Leading
                        // files are dropped while the next file also starts before m_from, so the
                        // one file that was already running at m_from is kept. For example, with
                        // files created at 10:00, 10:05 and 10:10 and m_from at 10:07, only 10:00
                        // is dropped. 10:05 is kept because it covers 10:07.
                        while ((retVal.Count > 1) && (retVal[1].CreateTime < m_from))
                        {
                            retVal.RemoveAt(0);
                        }

                        if (!retVal.Any())
                        {
                            // Null here makes QueueLogFileOffloads queue every file in each
                            // logger's range. It does not mean "no files".
                            retVal = null;
                        }
                    }
                    Log.Add(Severity.Debug, m_source, "Found {0} secondary logger files for the primary outing range", retVal != null ? retVal.Count : 0);
                }
                else
                {
                    Log.Add(Severity.Error, m_source, "Failed to decode filestamp data");
                }
            }
            else
            {
                Log.Add(Severity.Error, m_source, "Failed to offload filestamp data");
            }
            CurrentFile = null;
            return retVal;
        }


        /// <summary>
        /// Creates a thread and begins requesting the log data files offloaded on multiple threads and hands off file data after requests are retrieved.
        /// Uses a Semaphore to restrict to 5 files at once.
        /// </summary>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <param name="restrictToFiles">If not <see langword="null"/> then only files with number and logger number in this set are requested.</param>
        private List<AsyncronouslyOffloadedFile> QueueLogFileOffloads(string rawDataSetsDestinationDirectory, List<FileStampFileEntry> restrictToFiles, CancellationTokenSource cancellationSource)
        {
            ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_OffloadingName, OffloadResources.ChannelData);

            // Limits rates of simluaneous log file retrievals.  Important to do this, as too many simultaneous log file
            // offload requests results in the offload hardware/flash being overloaded and possibly getting no data back.
            Semaphore logFileRestrictor = new Semaphore(s_maxSimultaneouslyOffloadedFiles, s_maxSimultaneouslyOffloadedFiles);

            // A null restrictToFiles queues every file in each logger's range, while an empty list
            // queues none. OffloadFileStamps returns an empty list when the filestamp file can't
            // be offloaded or decoded, and null when it finds no entries.
            List<AsyncronouslyOffloadedFile> logFileOffloads = new List<AsyncronouslyOffloadedFile>();
            foreach (OutingLoggerSummary loggerSummary in m_summary.LoggerSummaries)
            {
                // FirstFileNumber and LastFileNumber are both inclusive. For example, First 3 and
                // Last 5 queue files 3, 4 and 5, and only file 5 is flagged as the logger's last
                // file. OffloadOutingSummary has already cancelled any outing where First is
                // greater than Last.
                for (int logFileNumber = loggerSummary.FirstFileNumber; logFileNumber <= loggerSummary.LastFileNumber; logFileNumber++)
                {
                    if (restrictToFiles == null || restrictToFiles.Any(fs => fs.Logger == loggerSummary.LoggerNumber && fs.Sequence == logFileNumber))
                    {
                        string logfilename = OutingFileInfoDecoder.CreateLogFileName(loggerSummary.LoggerNumber, m_outingInformation.OutingNumber, logFileNumber, m_isScrutineering);
                        logFileOffloads.Add(new AsyncronouslyOffloadedFile(logfilename, loggerSummary.LoggerNumber, (logFileNumber == loggerSummary.LastFileNumber), logFileRestrictor));
                    }
                }
            }

            // This is started without being awaited, so the list is returned at once with no data
            // in it. Its entries are filled in later through SetData on the background task, in
            // list order.
            Task.Run(() =>
            {
                OffloadLogFiles(logFileOffloads, rawDataSetsDestinationDirectory, cancellationSource, logFileRestrictor);
            });

            return logFileOffloads;
        }


        /// <summary>
        /// Iterates over a list of log files and offloads each one, updating the offload status.
        /// </summary>
        /// <param name="logFileOffloads">Contains all log files to offload and will be updated with offloaded byte data of each log file.</param>
        /// <param name="cancellationSource">Cancellation source that will cancel offload when requested to do so.</param>
        /// <param name="logFileRestrictor">Restricts number of simultaneous requests to device for log file data.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Majority of failures are handled currently there are some root causes that should be fixed.")]
        private void OffloadLogFiles(List<AsyncronouslyOffloadedFile> logFileOffloads, string rawDataSetsDestinationDirectory, CancellationTokenSource cancellationSource, Semaphore logFileRestrictor)
        {
            bool loggingForLogger = false;
            int currentLogger = 0;
            
            foreach (AsyncronouslyOffloadedFile offloadRequest in logFileOffloads)
            {
                byte[] retrievedLogFile = null;
                bool haveData;

                if (!cancellationSource.IsCancellationRequested)
                {
                    // The "Offloaded logger" message depends on the list being grouped by logger,
                    // as QueueLogFileOffloads builds it. It is logged when the logger number
                    // changes and once more at the end.
                    if (loggingForLogger && currentLogger != offloadRequest.LoggerNumber)
                    {
                        Log.Add(Severity.Debug, m_source, "Offloaded logger {0}", currentLogger);
                    }

                    if (!loggingForLogger || currentLogger != offloadRequest.LoggerNumber)
                    {
                        currentLogger = offloadRequest.LoggerNumber;
                        Log.Add(Severity.Debug, m_source, "Offloading logger {0}", currentLogger);
                        loggingForLogger = true;
                    }

                    try
                    {
                        // If a cancellation arrives before the fetch, retrievedLogFile stays null,
                        // and the loop below still hands null to the file when a slot comes free.
                        retrievedLogFile = OffloadLogFile(offloadRequest.Filename, m_writeRawDatasetsToDisk, rawDataSetsDestinationDirectory, cancellationSource.Token);
                    }
                    catch (JobCanceledException cancellation)
                    {
                        Log.Add(Severity.Error, m_source, cancellation.Message);
                        cancellationSource.Cancel();
                    }
                }

                // Each fetched file waits for a slot on the shared semaphore before its data is
                // handed over. This method returns a slot only on the cancel path, so at most 5
                // files can hold data that no one has taken yet. For example, with 5 slots taken,
                // the sixth SetData call waits here until something else releases a slot.
                haveData = true;
                while (haveData)
                {                    
                    // The wait uses 0.5 s steps, so a cancellation is noticed within about half a
                    // second even when no slot comes free. On a timeout without cancellation the
                    // loop simply waits again, indefinitely.
                    if (logFileRestrictor.WaitOne(s_timeToWaitForLogFiles))
                    {
                        offloadRequest.SetData(retrievedLogFile);
                        haveData = false;
                    }
                    else if (cancellationSource.IsCancellationRequested)
                    {
                        logFileRestrictor.Release();
                        cancellationSource.Cancel();
                        haveData = false;
                    }
                }
            }

            if (loggingForLogger)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded logger {0}", currentLogger);
            }
        }

        /// <summary>
        /// Offloads the log file specified and returns the file data.
        /// </summary>
        /// <param name="logFilename">The filename of the log file to offload.</param>
        /// <param name="writeToDisk">Specifies whether to write raw datasets to the offload destination.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <param name="token">A <see cref="CancellationToken"/> allowing the caller to control the potentially long running task.</param>
        /// <returns>The offloaded byte data.</returns>
        private byte[] OffloadLogFile(string logFilename, bool writeToDisk, string rawDataSetsDestinationDirectory, CancellationToken token)
        {
            // This stops before a device request is sent if cancellation has already been
            // requested.
            token.ThrowIfCancellationRequested();

            Log.Add(Severity.Debug, m_source, "Offloading '{0}'", logFilename);
            OffloadFile(logFilename, false, writeToDisk, rawDataSetsDestinationDirectory, out byte[] logFileData);
            if (logFileData != null)
            {
                Log.Add(Severity.Debug, m_source, "Offloaded '{0}' {1}", logFilename, GetFileSizeString(logFileData));
            }
            else
            {
                Log.Add(Severity.Error, m_source, "Failed to offload '{0}' (the file may not exist)", logFilename);
            }

            return logFileData;
        }

        /// <summary>
        /// Offloads a file from the filesystem and stores it on local machine in the specified location.
        /// </summary>
        /// <param name="fullPath">Filesystem path on device of the file to offload.</param>
        /// <param name="isEssential">Indicates if failure to offload this file is a fail case for beginning the decode process.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <param name="fileData">Holds the offloaded file data.</param>
        private OutingError OffloadFile(string fullPath, bool isEssential, bool writeToDisk, string rawDataSetsDestinationDirectory, out byte[] fileData)
        {
            OutingError error = OutingError.None;
            fileData = null;

            ReadDataSetMessage request = new ReadDataSetMessage
            {
                FullPath = fullPath
            };

            OffloadJobQueue parentQueue = (OffloadJobQueue)ParentQueue;

            try
            {
                ReadDataSetResponseMessage response = parentQueue.RunCommand<ReadDataSetResponseMessage>(request, this);
                if (response != null)
                {
                    // Success is detected by a substring of the status text. Any other status is a
                    // device-side error, and it is fatal only for essential files.
                    if (response.Status.Contains("File read OK"))
                    {
                        fileData = response.GetDataSetData();
                        if(fileData != null)
                        {
                            WriteRawDataSetToDisk(fullPath, fileData, writeToDisk, rawDataSetsDestinationDirectory);
                        }
                    }
                    else
                    {
                        // Non-essential failures still return OutingError.None with null data.
                        // Callers tell success apart only by checking fileData for null.
                        if (isEssential)
                        {
                            Log.Add(Severity.Error, m_source, string.Format(CultureInfo.InvariantCulture, "Error response received reading dataset: {0}", response.Status));
                            error = OutingError.DeviceFileReadError;
                        }
                        else
                        {
                            Log.Add(Severity.Warning, m_source, string.Format(CultureInfo.InvariantCulture, "Error response received reading dataset: {0}", response.Status));
                        }
                    }
                }
                else
                {
                    if (isEssential)
                    {
                        Log.Add(Severity.Error, m_source, "Failed to read dataset (socket is disconnected)");
                        error = OutingError.NotConnected;
                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_source, "Failed to read dataset (socket is disconnected)");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // For essential files, the exception is rethrown carrying only the original
                // message, and Run maps it to CommandFailure. For non-essential files it is
                // swallowed, leaving null data.
                if (isEssential)
                {
                    throw new InvalidOperationException(ex.Message);
                }
            }
            return error;
        }

        /// <summary>
        /// Writes raw data to disk if enabled.
        /// </summary>
        /// <param name="fullPath">Filesystem path on device of the file to offload.</param>
        /// <param name="writeToDisk">Specifies whether to write raw datasets to the offload destination.</param>
        /// <param name="rawDataSetsDestinationDirectory">The directory to write the raw dataset to if data sets are to be written.</param>
        /// <param name="data">The data to write.</param>
        private static void WriteRawDataSetToDisk(string fullPath, byte[] data, bool writeToDisk, string rawDataSetsDestinationDirectory)
        {
            if (writeToDisk)
            {
                if (!Directory.Exists(rawDataSetsDestinationDirectory))
                {
                    Directory.CreateDirectory(rawDataSetsDestinationDirectory);
                }

                // Only the last '/' segment becomes the local file name. Device files with the
                // same name in different folders therefore overwrite each other.
                string[] parts = fullPath.Split(new char[] { '/' });
                if (parts.Length > 0)
                {
                    string filename = parts[parts.Length - 1];
                    // FileMode.Create truncates any existing file, so null or empty data still
                    // leaves an empty file on disk.
                    using (FileStream rawDataSetFile = new FileStream(Path.Combine(rawDataSetsDestinationDirectory, filename), FileMode.Create, FileAccess.Write))
                    {
                        if (data != null && data.Any())
                        {
                            rawDataSetFile.Write(data, 0, data.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the <see cref="Outing"/> being offloaded from the device.
        /// </summary>
        private bool DeleteFromDevice()
        {
            bool success = false;
            Log.Add(Severity.Debug, m_source, "Deleting #{0} from device", m_outingInformation.OutingNumber);
            StoreDataSetMessage request = new StoreDataSetMessage
            {
                FullPath = OutingFileInfoDecoder.CreateDoneFileName(m_outingInformation.OutingNumber, IsScrutineering)
            };
            // Deletion is requested by writing a done file with a fixed text. For example, outing
            // 12 stores "Delete Outing 12".
            request.SetDataSetData(System.Text.Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "Delete Outing {0}", m_outingInformation.OutingNumber)));

            OffloadJobQueue parentQueue = (OffloadJobQueue)ParentQueue;

            StoreDataSetResponseMessage response = parentQueue.RunCommand<StoreDataSetResponseMessage>(request, this);
            if (response != null)
            {
                // An exact match is required here, while reads accept any status that contains the
                // success text.
                if (response.Status == "File written OK")
                {
                    Log.Add(Severity.Debug, m_source, "Deleted #{0} from device", m_outingInformation.OutingNumber);
                    success = true;
                }
                else
                {
                    Log.Add(Severity.Error, m_source, "Failed to delete #{0} from device: {1}", m_outingInformation.OutingNumber, response.Status);
                }
            }
            else
            {
                Log.Add(Severity.Error, m_source, "Failed to delete #{0} from device: (no response)", m_outingInformation.OutingNumber);
            }
            return success;
        }

        /// <summary>
        /// Raises the <see cref="StatusChanged"/> event.
        /// </summary>
        private void OnStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called when the status of the decode has changed.
        /// </summary>
        private void m_decodeJob_StatusChanged(object sender, EventArgs e)
        {
            // After CompleteOffload clears m_decodeJob, late events from the decode job are
            // ignored.
            if (m_decodeJob != null)
            {
                Status = m_decodeJob.Status;
            }
        }

        /// <summary>
        /// Called when the progress of the decode has changed.
        /// </summary>
        private void m_decodeJob_ProgressChanged(object sender, EventArgs e)
        {
            if (m_decodeJob != null)
            {
                Progress = m_decodeJob.Progress;
            }
        }

        /// <summary>
        /// Called when the progress message of the decode has changed.
        /// </summary>
        private void m_decodeJob_ProgressMessageChanged(object sender, EventArgs e)
        {
            if (m_decodeJob != null)
            {
                ProgressMessage = m_decodeJob.ProgressMessage;
            }
        }

        /// <summary>
        /// Cleans up the managed <see cref="IOffloadBlob"/>s and disposes them when finished.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "OutOfMemoryException is the only expected, and anything else is something that should not be hidden.")]
        private void CleanUpBlobs()
        {
            if (m_blobs != null)
            {
                // The sponsor is unregistered before Dispose so the lease no longer points at this
                // job once the blob is released.
                foreach (IOffloadBlob blob in m_blobs)
                {
                    blob.GetLifetimeServiceAsILease()?.Unregister(m_sponsor);
                    blob.Dispose();
                }
                m_blobs.Clear();
                m_blobs = null;
            }
        }

        /// <summary>
        /// Gets the file size 
        /// </summary>
        /// <param name="data">File data</param>
        private static string GetFileSizeString(byte[] data)
        {
            int size = 0;
            if (data != null)
            {
                size = data.Length;
            }
            // Sizes under 1024 bytes are shown in bytes; larger sizes are shown in kilobytes,
            // rounded down and formatted with the current culture. For example, 500 gives "(Size
            // '500B')", 1536 gives "(Size '1KB')" and 2097152 gives "(Size '2,048KB')".
            return "(Size '" + (size < 1024 ? string.Format("{0}B", size) : string.Format("{0:n0}KB", size / 1024)) + "')";
        }
    }
}

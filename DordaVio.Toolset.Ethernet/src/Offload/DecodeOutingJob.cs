using Qualefen.Chp.Communication;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Decode offload job.
    /// </summary>
    internal class DecodeOutingJob : TcpOffloadJob
    {
        #region Private Fields

        /// <summary>The source for log messages from this job.</summary>
        private readonly string m_source;

        /// <summary>The API offload status information.</summary>
        private OutingStatusInformation m_offloadStatus;

        /// <summary>The output file path.</summary>
        private string m_filePath = string.Empty;

        /// <summary>Used to indicate offload completed.</summary>
        private ManualResetEvent m_complete = new ManualResetEvent(false);

        /// <summary>The outing information for this offload.</summary>
        private OutingInformation m_outingInformation;

        /// <summary>The outing offloads that will be handled by the job.</summary>
        private readonly List<OffloadOutingJob> m_offloadJobs = new List<OffloadOutingJob>();

        /// <summary>True if the offload is for a Scrutineering log file.</summary>
        private bool m_isScrutineering;

        /// <summary>The start time for this outing.</summary>
        private DateTime m_outingStart;

        /// <summary>The end time for this outing.</summary>
        private DateTime m_outingEnd;

        /// <summary>Used to determine whether the secondary offloads have completed (if any).</summary>
        private ManualResetEvent m_secondaryOffloadsComplete;

        /// <summary>Mapping from outing to logger number; stores whether the logger has a rate file.</summary>
        private readonly Dictionary<IOuting, Dictionary<int, bool>> m_outingToLoggerNumberToHasRateFile = new Dictionary<IOuting, Dictionary<int, bool>>();

        /// <summary>The Ethernet service hosting this offload.</summary>
        private readonly EthernetService m_ethernetService;

        /// <summary>The amount of overall progress per outing (for creating and decoding it).</summary>
        private int m_totalProgressPerOuting;

        // Offload progress information.
        private const int s_progressFastLapsDecoded = 10;
        private const int s_progressEventsDecoded = 30; // 10 + 20
        private const int s_progressRateInformationDecoded = 35; // 30 + 5
        /// <summary>
        /// Log file decoding fills the range from 35 to 80, and DecodeLogFiles hard-codes this
        /// 45-point span.
        /// </summary>
        private const int s_progressLoggerOffloaded = 80; // 35 + 45
        private const int s_progressProcessingComplete = 90; // 80 + 10
        private const int s_totalProgress = 100;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>Initializes a new instance of the <see cref="DecodeOutingJob"/> class.</summary>
        /// <param name="offloadJob">The offload job to base the job off.</param>
        /// <param name="primaryOuting">The primary outing.</param>
        /// <param name="secondaryOutings">The secondary outings.</param>
        /// <param name="startTime">The start time for the outing downloads.</param>
        /// <param name="endTime">The end time for the outing downloads.</param>
        /// <param name="filePath">The file path.</param>
        public DecodeOutingJob(
            OffloadOutingJob offloadJob,
            Outing primaryOuting,
            Dictionary<Outing, DordaVio.Toolset.Offload.TimeSyncEntryCollection> secondaryOutings,
            DateTime startTime,
            DateTime endTime,
            string filePath)
        {
            // Create the offload jobs to use.
            m_offloadJobs.Add(offloadJob);
            // This is set before the secondaries are created, because they receive m_filePath.
            m_filePath = filePath;

            m_ethernetService = offloadJob.Device.ParentService;
            m_outingInformation = offloadJob.OutingInformation;
            m_isScrutineering = offloadJob.IsScrutineering;

            // Set up the data access application source.
            EthernetDevice device = primaryOuting.Device;
            m_source = string.Format(CultureInfo.InvariantCulture, "{0} #{1} Decode Outing #{2}", device.DeviceName, device.SerialNumber, primaryOuting.OutingNumber);

            ProgressMessage = OffloadResources.Progress_PreparingToOffload;
            Progress = 1;
            Status = new OutingStatusInformation(OutingOffloadState.Processing);

            // Are there any secondary outings?
            if (secondaryOutings.Any())
            {
                // The event is created before any secondary is queued, so that a secondary
                // finishing early can still signal it.
                m_secondaryOffloadsComplete = new ManualResetEvent(false);

                // Create and queue all of the secondary offload jobs - we need to run Outing operations on the
                // dispatcher thread of the outing.
                // Note: we MUST queue all of the secondary offload jobs before starting the main one
                // to ensure that the timestamps of the opening events are equal on all devices.
                // Queue all secondary offloads in one batch to avoid a queue contention hang with
                // multiple dispatcher threads.
                // See: https://stackoverflow.com/questions/10477345/deadlock-when-invoking-multiple-calls-asynchronously-on-dispatchers-outside-of-u
                foreach (IGrouping<Dispatcher, KeyValuePair<Outing, DordaVio.Toolset.Offload.TimeSyncEntryCollection>> secondaryOutingsByDispatcher in secondaryOutings.GroupBy((kvp) => kvp.Key.Dispatcher))
                {
                    // Secondary offloads must be queued to run from Main Window Dispatcher thread to ensure that an
                    // application initiated pause will have paused the devices so the secondary offloads
                    // will definitely not run after the primary has stopped. This is achieved by the call from
                    // DecodeOutingJob.ExecuteWorkBlock being on the main window Dispatcher thread.
                    secondaryOutingsByDispatcher.Key.InvokeAndWait(new Action(() =>
                    {
                        var secondaryOffloadJobs = new List<OffloadOutingJob>();

                        foreach (var kvp in secondaryOutingsByDispatcher)
                        {
                            EthernetDevice deviceToOffload = kvp.Key.Device;

                            Log.Add(Severity.Debug, m_source, "Queuing offload for secondary logger {0} #{1} outing #{2}", deviceToOffload.DeviceName, deviceToOffload.SerialNumber, kvp.Key.OutingNumber);

                            OffloadOutingJob secondaryOffload = kvp.Key.CreateSecondaryOffload(this, kvp.Value, startTime, endTime, m_filePath);
                            secondaryOffload.Completed += secondaryOffload_Completed;
                            secondaryOffload.Aborted += secondaryOffload_Aborted;
                            secondaryOffloadJobs.Add(secondaryOffload);
                        }

                        // The secondaries follow the primary, which keeps it at index 0.
                        m_offloadJobs.AddRange(secondaryOffloadJobs);

                        // Queue the group in one operation on the common dispatcher to avoid a contention deadlock.
                        secondaryOffloadJobs.First().Outing.QueueSecondaryOffloads(secondaryOffloadJobs);
                    }));
                }
            }

            // Dispatcher.Invoke is synchronous, so every secondary job is already in m_offloadJobs
            // when this runs. This is integer division; for example, one primary and two
            // secondaries give 100 / 3 = 33 points per outing. A successful run reaches only 99
            // here, and Run then sets Progress to 100.
            m_totalProgressPerOuting = s_totalProgress / m_offloadJobs.Count;
        }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>Releases unmanaged and - optionally - managed resources.</summary>
        /// <param name="disposing">
        /// <see langword="true" /> to release both managed and unmanaged resources; <see langword="false" /> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Remove secondary offload events.
                foreach (OffloadOutingJob secondaryOffload in m_offloadJobs.Skip(1))
                {
                    secondaryOffload.Completed -= secondaryOffload_Completed;
                    secondaryOffload.Aborted -= secondaryOffload_Aborted;
                }

                m_offloadJobs.Clear();
                m_outingToLoggerNumberToHasRateFile.Clear();

                if (m_complete != null)
                {
                    m_complete.Dispose();
                    m_complete = null;
                }

                if (m_secondaryOffloadsComplete != null)
                {
                    m_secondaryOffloadsComplete.Dispose();
                    m_secondaryOffloadsComplete = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>The job's runnable work.</summary>
        protected override void Run()
        {
            Log.Add(Severity.Debug, m_source, "Starting decode");

            string pdsFilePath = null;

            try
            {
                // GetTempFileName returns a unique name by creating an empty file with that name.
                pdsFilePath = Path.GetTempFileName();

                // The file must be deleted for the analyzeit decoding to create it. GetTempFileName requires that the file exists.
                File.Delete(pdsFilePath);

                DecodeOutings(pdsFilePath);
            }
            catch (UnauthorizedAccessException accessEx)
            {
                Status = new OutingStatusInformation(OutingError.CorruptOffload);
                Log.Add(Severity.Error, m_source, "UnauthorizedAccessException decoding: " + accessEx.Message);
            }
            catch (IOException ioEx)
            {
                Status = new OutingStatusInformation(OutingError.CorruptOffload);
                Log.Add(Severity.Error, m_source, "IOException decoding: " + ioEx.Message);
            }
            catch (InvalidDataException invalidDataEx)
            {
                Status = new OutingStatusInformation(OutingError.CorruptOffload);
                Log.Add(Severity.Error, m_source, "InvalidDataException decoding: " + invalidDataEx.Message);
            }
            catch (DataAccessException dataAccessEx)
            {
                Status = new OutingStatusInformation(OutingError.DataAccessException);
                Log.Add(Severity.Error, m_source, "DataAccessException decoding: " + dataAccessEx.Message);
            }
            catch (InvalidOperationException invalidOpEx)
            {
                Status = new OutingStatusInformation(OutingError.InvalidDataError);
                Log.Add(Severity.Error, m_source, "InvalidDataException decoding: " + invalidOpEx.Message);
            }

            // Only a non-fatal status keeps the output. RepairRequired outcomes are still moved
            // and reported.
            if (!Status.Error.IsFatal())
            {
                MovePdsFile(pdsFilePath);

                VIDS2InfoGenerator.NewOffload(m_filePath);
            }
            else
            {
                pdsFilePath.TryDelete();
            }

            // Check for error
            if (Status.Error == OutingError.None
                || Status.State == OutingOffloadState.OffloadedWithWarning)
            {
                if (Status.Error == OutingError.None)
                {
                    Status = new OutingStatusInformation(OutingOffloadState.Offloaded);
                }

                // We want to allow clients to process the decoded file, so must set the result before setting the Complete event
                Result = new DecodeOutingJobResult(m_filePath, m_outingInformation);
                Progress = s_totalProgress;
            }

            // Everything is complete - trigger the Event
            OnCompleted(EventArgs.Empty);
            m_complete.Set();

            Log.Add(Severity.Debug, m_source, "Completed decode");

            // Wait for any secondary offloads to complete so the progress can be queried by clients.
            m_secondaryOffloadsComplete?.WaitOne();
        }

        /// <summary>Called when the job is aborted.</summary>
        /// <param name="e">
        /// An object that contains no event data.
        /// </param>
        protected override void OnAborted(EventArgs e)
        {
            // Iterates over a copy because the secondary completion handlers remove jobs from
            // m_offloadJobs, so the list can change while jobs are being cancelled.
            foreach (OffloadOutingJob job in m_offloadJobs.ToList())
            {
                job.Cancel();
            }

            base.OnAborted(e);
        }

        #endregion Protected Methods

        #region Public Events

        /// <summary>Occurs when the status has changed.</summary>
        public event EventHandler StatusChanged;

        #endregion Public Events

        #region Public Properties

        /// <summary>Gets the API status.</summary>
        public OutingStatusInformation Status
        {
            get
            {
                return m_offloadStatus;
            }

            private set
            {
                // value must not be null. An equal status is not stored again and raises no
                // StatusChanged event.
                if (!value.Equals(m_offloadStatus))
                {
                    m_offloadStatus = value;
                    OnStatusChanged();
                }
            }
        }

        /// <summary>Complete wait handle.</summary>
        public WaitHandle Complete
        {
            get { return m_complete; }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>Raises the <see cref="StatusChanged"/> event.</summary>
        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Handles a secondary offload aborting.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void secondaryOffload_Aborted(object sender, EventArgs e)
        {
            ProcessSecondaryOffloadComplete((OffloadOutingJob)sender);
        }

        /// <summary>Handles a secondary offload completing.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void secondaryOffload_Completed(object sender, EventArgs e)
        {
            ProcessSecondaryOffloadComplete((OffloadOutingJob)sender);
        }

        /// <summary>Processes a secondary offload completing.</summary>
        /// <param name="secondaryOffload">The offload job.</param>
        private void ProcessSecondaryOffloadComplete(OffloadOutingJob secondaryOffload)
        {
            // Remove the event - no need to process the completion of every offload job.
            secondaryOffload.Completed -= secondaryOffload_Completed;
            secondaryOffload.Aborted -= secondaryOffload_Aborted;

            // Each secondary is removed exactly once because its handlers were detached just
            // above. When only the primary is left, the wait at the end of Run is released.
            m_offloadJobs.Remove(secondaryOffload);

            // Index 0 is always the primary, because it was added first in the constructor. This
            // event only exists when secondaries were queued, and those are the only jobs that
            // have these handlers.
            if (m_offloadJobs.Count == 1) // The primary offload still exists
            {
                m_secondaryOffloadsComplete.Set();
            }
        }

        /// <summary>Moves the temporary PDS file generated by the analyzeit decoding process.</summary>
        /// <param name="tempPdsFilename">The temporary PDS file generated by the analyzeit process.</param>
        private void MovePdsFile(string tempPdsFilename)
        {
            // A null, empty or whitespace path is replaced with a generated one. The result is
            // stored back so that Result and VIDS2InfoGenerator get the final location.
            if (string.IsNullOrWhiteSpace(m_filePath))
            {
                // Auto-generate the file name and folder hierarchy.
                m_filePath = m_ethernetService.OffloadOptions.GeneratePdsFilePath(m_outingInformation);
            }

            Log.Add(Severity.Debug, m_source, "Moving file from: {0} to: {1}", tempPdsFilename, m_filePath);

            try
            {
                // When creation fails, CreateOffloadDirectory has already set the status, so only
                // Cancel is needed here.
                if (CreateOffloadDirectory(Path.GetDirectoryName(m_filePath)))
                {
                    try
                    {
                        File.Move(tempPdsFilename, m_filePath);
                    }
                    catch (IOException ioEx)
                    {
                        Log.Add(Severity.Critical, m_source, "IOException moving file: {0}", ioEx.GetDetailedDescription());

                        Status = new OutingStatusInformation(OutingError.CorruptOffload);
                        Cancel();
                    }
                    catch (ArgumentException argumentEx)
                    {
                        Log.Add(Severity.Critical, m_source, "ArgumentException moving file: {0}", argumentEx.GetDetailedDescription());

                        Status = new OutingStatusInformation(OutingError.PdsValidFileNameFailed);
                        Cancel();
                    }
                    catch (NotSupportedException notSupportedEx)
                    {
                        Log.Add(Severity.Critical, m_source, "NotSupportedException moving file: {0}", notSupportedEx.GetDetailedDescription());

                        Status = new OutingStatusInformation(OutingError.PdsValidFileNameFailed);
                        Cancel();
                    }
                    catch (UnauthorizedAccessException unauthorizedAccessEx)
                    {
                        Log.Add(Severity.Critical, m_source, "UnauthorizedAccessException moving file: {0}", unauthorizedAccessEx.GetDetailedDescription());

                        Status = new OutingStatusInformation(OutingError.UnauthorizedAccess);
                        Cancel();
                    }
                }
                else
                {
                    Cancel();
                }
            }
            catch (PathTooLongException)
            {
                Status = new OutingStatusInformation(OutingError.PathTooLong);
                Cancel();
            }

            try
            {
                // This runs after both success and failure. After a successful move the file no
                // longer exists, and File.Delete does not throw for a missing file. Failures here
                // are only logged, so a leftover temp file never changes the status.
                File.Delete(tempPdsFilename);
            }
            catch (ArgumentException argumentEx)
            {
                Log.Add(Severity.Error, m_source, "ArgumentException deleting temp PDS file: {0}", argumentEx.GetDetailedDescription());
            }
            catch (DirectoryNotFoundException directoryNotFoundEx)
            {
                Log.Add(Severity.Error, m_source, "DirectoryNotFoundException deleting temp PDS file: {0}", directoryNotFoundEx.GetDetailedDescription());
            }
            catch (IOException ioEx)
            {
                Log.Add(Severity.Error, m_source, "IOException deleting temp PDS file: {0}", ioEx.GetDetailedDescription());
            }
            catch (NotSupportedException notSupportedEx)
            {
                Log.Add(Severity.Error, m_source, "NotSupportedException deleting temp PDS file: {0}", notSupportedEx.GetDetailedDescription());
            }
            catch (UnauthorizedAccessException unauthorizedAccessEx)
            {
                Log.Add(Severity.Error, m_source, "UnauthorizedAccessException deleting temp PDS file: {0}", unauthorizedAccessEx.GetDetailedDescription());
            }
        }

        /// <summary>Decodes the outing(s).</summary>
        /// <param name="pdsFilePath">The PDS file path.</param>
        private void DecodeOutings(string pdsFilePath)
        {
            bool downloadCanceled = false;

            foreach (OffloadOutingJob job in m_offloadJobs.ToList())
            {
                // Jobs are waited for in list order, primary first. Each wait ends when that job's
                // offload is underway or the job is cancelled.
                WaitHandle.WaitAny(new WaitHandle[] { job.OffloadUnderway, job.CanceledHandle });

                // A zero timeout polls without blocking to find which handle ended the wait. One
                // cancelled job abandons the whole decode.
                if (job.CanceledHandle.WaitOne(0))
                {
                    downloadCanceled = true; // Another job was canceled - don't continue.
                    break;
                }
            }

            if (!downloadCanceled)
            {
                using (PdsFileCreator creator = new PdsFileCreator())
                {
                    // Captured before m_outingInformation is replaced below, so that the category
                    // can be restored.
                    string outingDeviceCategory = m_outingInformation.DeviceCategory;

                    using (PdsFileDecoder decoder = CreateDecoder(creator))
                    {
                        if (decoder != null)
                        {
                            bool outingDecoded = false;
                            int baseOffloadProgress = 0;

                            foreach (OffloadOutingJob job in m_offloadJobs.ToList())
                            {
                                // Only the primary creates the file, and it is always first in the
                                // list, so the file exists before any secondary adds data to it.
                                if (job.IsPrimary)
                                {
                                    ProgressMessage = OffloadResources.Progress_CreatingFile;

                                    var newOutinginfo = m_outingInformation.ToPdsOutingInformation(false);

                                    decoder.CreateFile(pdsFilePath, newOutinginfo);
                                }

                                if (DecodeOuting(decoder, job, baseOffloadProgress))
                                {
                                    // Set the outing decoded flag if the primary offload has decoded.
                                    if (!CanceledHandle.WaitOne(0))
                                    {
                                        // The flag is recomputed for every job, so a secondary
                                        // that is aborted or cancelled makes the loop cancel
                                        // everything and stop.
                                        outingDecoded = (job.Status.State != OutingOffloadState.Error)
                                            && (!job.CanceledHandle.WaitOne(0));
                                    }
                                }

                                // If the primary outing fails to decode successfully, then the we should abort.
                                if (!outingDecoded)
                                {
                                    Cancel();
                                    break;
                                }

                                // The next outing's progress starts where this outing's share
                                // ends; with 3 jobs the bases are 0, 33 and 66.
                                baseOffloadProgress += m_totalProgressPerOuting;
                            }

                            Log.Add(Severity.Debug, m_source, "Committing data to outing");

                            ProgressMessage = OffloadResources.Progress_CommittingData;
                        }
                    }

                    // Reads the outing information back from the decoded file, so Result describes
                    // what was actually written.
                    m_outingInformation = OutingInformation.CreateFromPdsOutingInformation(creator.GetOutingInformation(pdsFilePath));

                    // CreateFromPdsOutingInformation does not set the device category
                    m_outingInformation.DeviceCategory = outingDeviceCategory;
                }

                ProgressMessage = string.Empty;
                Progress = s_progressProcessingComplete;
            }
            else
            {
                Cancel();
            }
        }

        /// <summary>Decodes the outing within the provided decoder instance.</summary>
        /// <param name="decoder">The decoder instance to use when decoding.</param>
        /// <param name="offloadJob">The offload job to decode.</param>
        /// <param name="baseOffloadProgress">The starting progress for decoding the outing.</param>
        /// <returns>
        /// <c>True</c> if the outing could be successfully decoded; otherwise <c>false</c>.
        /// </returns>
        private bool DecodeOuting(PdsFileDecoder decoder, OffloadOutingJob offloadJob, int baseOffloadProgress)
        {
            bool outingDecoded = false;

            // Without a summary nothing is decoded and false is returned, which makes the caller
            // cancel the job.
            if (offloadJob.OutingSummary != null)
            {
                if (offloadJob.IsPrimary)
                {
                    // Only the primary sets the time window, and DecodeEventFile uses it for every
                    // outing, including the secondaries.
                    m_outingStart = offloadJob.OutingSummary.StartTime;
                    m_outingEnd = m_outingStart + TimeSpan.FromSeconds(offloadJob.OutingSummary.Duration);
                }

                DecodeFastLapsFile(decoder, offloadJob);

                // Each milestone is scaled down by the job count so that all outings share 0–100.
                // With 3 jobs, the fast-laps, events, rates and processing milestones become 3,
                // 10, 11 and 30 above the base.
                Progress = baseOffloadProgress + (s_progressFastLapsDecoded / m_offloadJobs.Count);

                DecodeEventFile(decoder, offloadJob);

                Progress = baseOffloadProgress + (s_progressEventsDecoded / m_offloadJobs.Count);

                // Without rate information the channel data and blobs are skipped and the outing
                // counts as not decoded.
                if (DecodeRateInformationFiles(decoder, offloadJob))
                {
                    Progress = baseOffloadProgress + (s_progressRateInformationDecoded / m_offloadJobs.Count);

                    // This will have the log files overwrite any status error codes from rate / event files.
                    DecodeLogFiles(decoder, offloadJob, baseOffloadProgress, out OutingStatusInformation logFileStatus);

                    DecodeBlobs(decoder, offloadJob);

                    if (logFileStatus != null)
                    {
                        Status = logFileStatus;
                    }

                    ProgressMessage = OffloadResources.Progress_UpdatingOutingInfo;
                    decoder.FinishedAddingData();

                    Progress = baseOffloadProgress + (s_progressProcessingComplete / m_offloadJobs.Count);

                    outingDecoded = true;
                }

                // Clear trim regions
                decoder.SetTrimRegions(null, null);
            }

            return outingDecoded;
        }

        /// <summary>Creates the decoder instance that is to be used by this offload job.</summary>
        /// <param name="creator">The creator instance.</param>
        /// <returns>The instantiated <see cref="PdsFileDecoder"/> instance.</returns>
        private PdsFileDecoder CreateDecoder(PdsFileCreator creator)
        {
            ProgressMessage = OffloadResources.Progress_ExtractingSetup;

            // The scrutineering flag and byte order are taken from the primary job and apply to
            // every logger added to this decoder.
            OffloadOutingJob offloadJob = m_offloadJobs.First();

            // Needs the selected channel database.
            PdsFileDecoder decoder = new PdsFileDecoder(creator, m_ethernetService.ChannelDatabase, offloadJob.IsScrutineering, offloadJob.Device.IsLittleEndian);

            // Each device only has one setup / metadata contained within that device's PC private store
            List<IDevice> devicesAdded = new List<IDevice>();

            foreach (OffloadOutingJob job in m_offloadJobs.ToList())
            {
                EthernetDevice device = job.Device;

                // Each device's setup or metadata is added once. Later jobs on the same device
                // pass a null store and stream.
                if (!devicesAdded.Contains(device))
                {
                    IDataSetStore setupStore = job.PCPrivateStore;

                    if (setupStore.DataSets.Contains(DataSetStoreOperations.SetupDataSetName))
                    {
                        // Only create a new setup package if the device's setup identifier doesn't match the job's setup identifier
                        // This will be the case if an offload job has already been created on this device and therefore the cached setup stream is still valid.
                        if (!device.CachedOffloadSetupIdentifier.Equals(job.SetupIdentifier))
                        {
                            // The stream is cached on the device together with the setup
                            // identifier, so later jobs with the same identifier reuse it without
                            // rebuilding it.
                            device.SetCachedOffloadSetupStream(job.SetupIdentifier, DordaVio.Toolset.Setups.SetupPackage.CreateStreamFromPCPrivate(device.Key.MetafileName, setupStore, m_ethernetService.MetadataCache));
                        }

                        // Check that there is a setup stream
                        if (device.CachedOffloadSetupStream != null)
                        {
                            // AddLoggerDevice may dispose the decoder and null it through ref.
                            // Breaking out then returns null, which DecodeOutings skips.
                            if (AddLoggerDevice(device, ref decoder, job, setupStore, device.CachedOffloadSetupStream))
                            {
                                // Continue processing
                            }
                            else
                            {
                                // Fatal error, generally because the device's setup identifier doesn't match the offload job's setup identifier
                                break;
                            }
                        }
                        else
                        {
                            Log.Add(Severity.Error, m_source, "Failed to decode necessary metadata");
                            // Returning null makes DecodeOutings skip all decoding. A using
                            // statement accepts a null resource.
                            decoder.Dispose();
                            decoder = null;
                            Status = new OutingStatusInformation(OutingError.InvalidDataError);
                            Cancel();
                            break;
                        }
                    }
                    else
                    {
                        // Older format file with no mandatory channel data, does not contain a setup file.
                        // There is only one data set now (for correct decoding) - the META.xml file.
                        // However - keep backwards compatibility for now:
                        string metadataFilename = setupStore.DataSets.First(x => x.EndsWith(MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase));
                        var metadataStream = setupStore.DataSets[metadataFilename];
                        // Rewinds because the stored stream may already have been read.
                        metadataStream.Seek(0, SeekOrigin.Begin);

                        if (AddLoggerDevice(device, ref decoder, job, setupStore, metadataStream))
                        {
                            // Continue processing
                        }
                        else
                        {
                            // Fatal error, generally because the device's setup identifier doesn't match the offload job's setup identifier
                            break;
                        }
                    }

                    devicesAdded.Add(device);
                }
                else
                {
                    if (AddLoggerDevice(device, ref decoder, job, null, null))
                    {
                        // Continue processing
                    }
                    else
                    {
                        // Fatal error, generally because the device's setup identifier doesn't match the offload job's setup identifier
                        break;
                    }
                }
            }

            return decoder;
        }

        /// <summary>Adds the logger device to the decoder instance.</summary>
        /// <param name="device">The device instance.</param>
        /// <param name="decoder">The decoder instance.</param>
        /// <param name="offloadJob">The offload job to use when adding the logger device.</param>
        /// <param name="pcPrivateStore">The PC Private store.</param>
        /// <param name="setupStream">The setup stream.</param>
        /// <returns><c>True</c> if successful; otherwise <c>false</c>.</returns>
        private bool AddLoggerDevice(EthernetDevice device, ref PdsFileDecoder decoder, OffloadOutingJob offloadJob, IDataSetStore pcPrivateStore, Stream setupStream)
        {
            bool success = false;

            string source = string.Format(CultureInfo.InvariantCulture, "{0} #{1}", device.DeviceName, device.SerialNumber);

            Guid outingSetupIdentifier = decoder.AddLoggerDevice(source, offloadJob.Outing, pcPrivateStore, setupStream, offloadJob.SyncData);

            // An empty identifier from the decoder is accepted, as well as one that matches the
            // job's setup identifier.
            if (outingSetupIdentifier == Guid.Empty || outingSetupIdentifier == offloadJob.SetupIdentifier)
            {
                success = true;
            }
            else
            {
                // Setup identifier mismatch
                Log.Add(Severity.Error, m_source, "Mismatched setup identifiers for {0}. Device: {1}, PC Private: {2}.", source, offloadJob.SetupIdentifier, outingSetupIdentifier);
                decoder.Dispose();
                decoder = null;
                Status = new OutingStatusInformation(OutingError.CorruptOffload);
                Cancel();
            }

            return success;
        }

        /// <summary>Decodes the fast laps file.</summary>
        /// <param name="decoder">The decoder to use.</param>
        /// <param name="offloadJob">The offload job.</param>
        private void DecodeFastLapsFile(PdsFileDecoder decoder, OffloadOutingJob offloadJob)
        {
            FastLapsFile flf = offloadJob.FastLapsFile;

            if (flf != null)
            {
                if (flf.Entries.Any())
                {
                    ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.FastLap, 0);

                    List<TimeRegion> trimRegions = new List<TimeRegion>();
                    List<int> trimSequences = new List<int>();

                    foreach (FastLap fl in flf.Entries.OrderBy((f) => f.StartTime))
                    {
                        // Laps are sorted by start time, so a lap that starts at or before the
                        // current region's end extends that region. A lap that starts later opens
                        // a new region. For example, laps 10–20 and 18–30 give one region, 10–30,
                        // and a lap 35–40 then adds a second region.
                        if (!trimRegions.Any() || (trimRegions.Last().End < fl.StartTime))
                        {
                            trimRegions.Add(new TimeRegion(fl.StartTime, fl.StopTime));
                        }
                        else
                        {
                            trimRegions.Last().End = fl.StopTime;
                        }

                        // Trim out any sequences that drop out during the lap.
                        for (int i = 1; i < fl.StartSequenceNumbers.Length; i++)
                        {
                            uint sequenceNumber = fl.StartSequenceNumbers[i];

                            if ((sequenceNumber != 100000) && !trimSequences.Contains(i))
                            {
                                trimSequences.Add(i);
                            }
                        }
                    }

                    decoder.SetTrimRegions(trimRegions.ToArray(), trimSequences.ToArray());

                    ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.FastLap, 100);

                    // Log that the trim regions were set - this is important for problem investigation.
                    Log.Add(Severity.Debug, m_source, "Set trim regions '{0}'", offloadJob.FastLapsFilename);
                }
            }
        }

        /// <summary>Decodes the event file.</summary>
        /// <param name="decoder">The decoder to use.</param>
        /// <param name="offloadJob">The offload job.</param>
        private void DecodeEventFile(PdsFileDecoder decoder, OffloadOutingJob offloadJob)
        {
            int startProgress;

            // A null event file marks the outing as needing repair. An empty array is treated as
            // having no events and leaves the status unchanged.
            if (offloadJob.EventFileData is byte[] eventFileData)
            {
                if (eventFileData.Any())
                {
                    ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.Events, 0);
                    Log.Add(Severity.Debug, m_source, "Decoding event file '{0}'", offloadJob.EventFilename);

                    // Captured once so that every progress callback adds to the same starting
                    // point.
                    startProgress = Progress;

                    if (decoder.AddEvents(offloadJob.Outing, eventFileData, m_outingStart, m_outingEnd, CanceledHandle, (percentage) =>
                    {
                        ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.Events, percentage);
                        // The events budget is divided by the job count before the percentage is
                        // applied, and both steps truncate. With 3 jobs the budget is 30 / 3 = 10,
                        // so 50% adds 5 to startProgress.
                        Progress = startProgress + ((int)((s_progressEventsDecoded / m_offloadJobs.Count) * (percentage / 100.0)));
                    }, out bool corrupt))
                    {
                        Log.Add(Severity.Debug, m_source, "Decoded event file '{0}'", offloadJob.EventFilename);

                        if (corrupt)
                        {
                            Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.NotAllEventMessagesDecoded);
                            Log.Add(Severity.Warning, m_source, "Some events failed to decode correctly.");
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_source, "Decoded event file '{0}' - some data was missing / corrupt.", offloadJob.EventFilename);
                        Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingOrCorruptEventFile);
                    }
                }
                // No events - nothing to do.
            }
            else
            {
                Status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingOrCorruptEventFile);
            }
        }

        /// <summary>Decodes the rate information files, if any.</summary>
        /// <param name="decoder">The decoder to use when decoding.</param>
        /// <param name="offloadJob">The offload job.</param>
        /// <returns><c>True</c> if the rate files were decoded successfully; otherwise <c>false</c>.</returns>
        private bool DecodeRateInformationFiles(PdsFileDecoder decoder, OffloadOutingJob offloadJob)
        {
            bool success = false;
            List<byte[]> rateInformationData = offloadJob.RateInformationData;

            if (rateInformationData != null)
            {
                success = true;

                ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.RateInfo, 0);

                IOuting outing = offloadJob.Outing;
                int index = 0;

                foreach (OutingLoggerSummary loggerSummary in offloadJob.OutingSummary.LoggerSummaries)
                {
                    // RateInformationData is read by position in parallel with LoggerSummaries. It
                    // must have at least as many entries as there are loggers, or the indexer
                    // throws.
                    byte[] rateFileData = rateInformationData[index];
                    DecodeRateInformationFile(decoder, outing, rateFileData, loggerSummary.LoggerNumber);

                    if (!m_outingToLoggerNumberToHasRateFile.ContainsKey(outing))
                    {
                        m_outingToLoggerNumberToHasRateFile.Add(outing, new Dictionary<int, bool>());
                    }

                    // A null rate file is recorded as false, so DecodeLogFile rejects that
                    // logger's channel data. An empty but non-null array is recorded as true even
                    // though nothing was added to the decoder.
                    m_outingToLoggerNumberToHasRateFile[outing][loggerSummary.LoggerNumber] = rateFileData != null;

                    index++;
                    // With 3 loggers the reported percentages are 33, 66 and 100. With no loggers
                    // the loop never runs, so the zero divisor is never reached.
                    int percentage = (index * s_totalProgress) / offloadJob.OutingSummary.LoggerSummaries.Count;
                    ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.RateInfo, percentage);
                }
            }

            return success;
        }

        private void DecodeRateInformationFile(PdsFileDecoder decoder, IOuting outing, byte[] rateFileData, int loggerNumber)
        {
            if (rateFileData != null)
            {
                if (rateFileData.Any())
                {
                    // The name is built only for the log messages.
                    string rateFileName = OutingFileInfoDecoder.CreateRateFileName(loggerNumber, m_outingInformation.OutingNumber, m_isScrutineering);

                    Log.Add(Severity.Debug, m_source, "Decoding rate file '{0}'", rateFileName);

                    decoder.AddRateInformation(outing, loggerNumber, rateFileData);

                    Log.Add(Severity.Debug, m_source, "Decoded rate file '{0}'", rateFileName);
                }
                // No rate file - nothing to do.
            }
            // No rate file - nothing to do.
        }

        /// <summary>Decodes the log files.</summary>
        /// <param name="decoder">The decoder to use.</param>
        /// <param name="offloadJob">The offload job.</param>
        /// <param name="baseOffloadProgress">The starting progress for decoding.</param>
        /// <param name="status">The returned status information.</param>
        private void DecodeLogFiles(PdsFileDecoder decoder, OffloadOutingJob offloadJob, int baseOffloadProgress, out OutingStatusInformation status)
        {
            status = null;

            if (offloadJob.LogFileOffloads != null)
            {
                ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.ChannelData, 0);
                int progress = 0;

                IOuting outing = offloadJob.Outing;
                List<AsyncronouslyOffloadedFile> logFiles = new List<AsyncronouslyOffloadedFile>(offloadJob.LogFileOffloads);
                int index = 0;
                foreach (AsyncronouslyOffloadedFile logFile in logFiles)
                {
                    // status is passed by ref and only overwritten on failure. The last failing
                    // file therefore decides the result, and a later successful file does not
                    // clear it.
                    DecodeLogFile(decoder, outing, logFile, ref status);

                    // Release the memory associated with the log file.
                    logFile.Dispose();

                    index++;

                    // 45 is the span from s_progressRateInformationDecoded (35) to
                    // s_progressLoggerOffloaded (80), spread evenly over the files. For example,
                    // with 4 files the values after each file are 11, 22, 33 and 45.
                    int scaledPercentage = 45 * index / logFiles.Count;
                    // The displayed percentage is rounded down and only redrawn when it changes.
                    // For example, with 3 files it shows 33, 66 and 100.
                    int decodePercentage = index * s_totalProgress / logFiles.Count;

                    if (decodePercentage != progress)
                    {
                        progress = decodePercentage;
                        ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.ChannelData, progress);
                    }

                    // The value is scaled down by the job count after the rate-information offset
                    // is added. With one job and the second of 4 files done, this is base + 35 +
                    // 22 = base + 57. With two jobs it is base + 57 / 2 = base + 28.
                    Progress = baseOffloadProgress + ((s_progressRateInformationDecoded + scaledPercentage) / m_offloadJobs.Count);
                }
            }
        }

        /// <summary>Decode the outstanding blobs.</summary>
        /// <param name="decoder">The decoder to use.</param>
        /// <param name="offloadJob">The offload job.</param>
        private void DecodeBlobs(PdsFileDecoder decoder, OffloadOutingJob offloadJob)
        {
            if (offloadJob.Blobs != null)
            {
                ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.Blobs, 0);

                IOuting outing = offloadJob.Outing;
                List<IOffloadBlob> blobs = new List<IOffloadBlob>(offloadJob.Blobs);
                int index = 0;

                foreach (IOffloadBlob blob in blobs)
                {
                    Log.Add(Severity.Debug, m_source, "Waiting for data for blob '{0}'", blob.Name);

                    // Blocks until this blob's download has finished. Null or empty data is
                    // skipped and only logged.
                    byte[] blobData = blob.WaitForData();

                    if ((blobData != null) && (blobData.Any()))
                    {
                        Log.Add(Severity.Debug, m_source, "Adding blob '{0}'", blob.Name);
                        decoder.AddBlob(outing, blob.Name, blob.Category, blobData);
                    }
                    else
                    {
                        Log.Add(Severity.Debug, m_source, "No data for blob '{0}'", blob.Name);
                    }

                    index++;
                    // With 4 blobs the displayed percentages are 25, 50, 75 and 100.
                    int percentage = (index * s_totalProgress) / blobs.Count;
                    ProgressMessage = string.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_ProcessingNamePercentage, OffloadResources.Blobs, percentage);
                }
            }
        }

        /// <summary>Decodes a log file.</summary>
        /// <param name="decoder">The decoder instance to use.</param>
        /// <param name="outing">The outing to which the log file corresponds.</param>
        /// <param name="logFile">The log file to decode.</param>
        /// <param name="status">The returned status information.</param>
        private void DecodeLogFile(PdsFileDecoder decoder, IOuting outing, AsyncronouslyOffloadedFile logFile, ref OutingStatusInformation status)
        {
            // Blocks until this file has finished downloading. Null or empty data is reported as
            // missing channel information.
            byte[] data = logFile.WaitForData();

            if ((data?.Length ?? 0) > 0)
            {
                Log.Add(Severity.Debug, m_source, "Decoding '{0}'", logFile.Filename);

                // There must be a rate file for this logger - if there isn't then we can't use the channel data.
                bool hasRateFile;
                // Rates must be decoded before channel data. DecodeOuting guarantees this by
                // calling DecodeRateInformationFiles before DecodeLogFiles.
                if (m_outingToLoggerNumberToHasRateFile.ContainsKey(outing)
                    && m_outingToLoggerNumberToHasRateFile[outing].TryGetValue(logFile.LoggerNumber, out hasRateFile)
                    && hasRateFile)
                {
                    try
                    {
                        decoder.AddChannelData(outing, logFile.LoggerNumber, data);

                        Log.Add(Severity.Debug, m_source, "Decoded '{0}'", logFile.Filename);
                    }
                    catch (CorruptChannelOffloadDataAccessException channelEx)
                    {
                        StringBuilder builder = new StringBuilder();

                        const long oneSecond = TimeSpan.TicksPerSecond;

                        // Hack: check - if the corrupt time is within 1 second of the end then we're probably okay - 'corrupt time' only
                        // needs to match within the 40ms of the last FIFO. Later, on data corruption, we'll be able to recover data from
                        // the corrupt region too.
                        if (logFile.IsLastFileForLogger && ((channelEx.EstimatedEndTime - channelEx.FirstErrorTime) <= oneSecond))
                        {
                            builder.Append(FormattableString.Invariant($"Decoded '{logFile.Filename}' with some data corruption within final second - treating as successful offload. "));
                        }
                        else
                        {
                            status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingOrCorruptEventFile);
                            builder.Append(FormattableString.Invariant($"Decoded '{logFile.Filename}' with some data corruption. "));
                        }

                        builder.Append(FormattableString.Invariant($"Message: '{channelEx.Message}'. Start time: {channelEx.StartTime}, First error time: {channelEx.FirstErrorTime}, Estimated end time {channelEx.EstimatedEndTime}."));

                        Log.Add(Severity.Warning, m_source, builder.ToString());
                    }
                    catch (DataAccessException dataAccessException)
                    {
                        Log.Add(Severity.Error, m_source, "DataAccessException decoding '{0}': {1}", logFile.Filename, dataAccessException.Message);
                        status = new OutingStatusInformation(OutingError.MissingLogDataFile);
                    }
                }
                else
                {
                    Log.Add(Severity.Warning, m_source, "Rates file missing for logger {0}", logFile.LoggerNumber);
                    status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.MissingRatesFile);
                }
            }
            else
            {
                status = new OutingStatusInformation(OutingOffloadState.OffloadedWithWarning, OutingError.InvalidChannelData);
            }
        }

        /// <summary>Creates the offload directory.</summary>
        /// <param name="directory">The directory to create.</param>
        /// <returns>True if the directory was successfully created.</returns>
        /// <remarks>If the directory could not be created, an appropriate status is set.</remarks>
        private bool CreateOffloadDirectory(string directory)
        {
            bool success = true;
            bool checkForAccess = true;

            // An existing directory is used as is and counts as success, with no access check.
            if (!Directory.Exists(directory))
            {
                Exception createException = null;

                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (IOException ioException)
                {
                    createException = ioException;
                    // An IOException on a path whose root is not one of the machine's drives is
                    // reported as an invalid directory. Every other failure is reported as access
                    // denied.
                    checkForAccess = DriveInfo.GetDrives().Any((drive) => drive.Name == Path.GetPathRoot(directory));
                }
                catch (UnauthorizedAccessException unauthorizedAccessException)
                {
                    createException = unauthorizedAccessException;
                }
                catch (ArgumentException argumentException)
                {
                    createException = argumentException;
                }
                catch (NotSupportedException notSupportedException)
                {
                    createException = notSupportedException;
                }

                if (createException != null)
                {
                    success = false;
                    Log.Add(Severity.Error, m_source, "{0} creating Offload Directory: {1}", createException.GetType().Name, createException.Message);

                    Status = checkForAccess
                        ? new OutingStatusInformation(OutingError.OffloadDirectoryCreationFailed)
                        : new OutingStatusInformation(OutingError.OffloadDirectoryCreationFailed);
                }
            }

            return success;
        }

        #endregion Private Methods
    }
}

/*
 * Collects telemetry channel blocks and events from other callers and, on each update, writes them
 * into a PDS file, then moves or copies that file to its offload location. Each update swaps out
 * the queued lists under their locks and opens or reopens the writer through PrepareWriter. On
 * first use, PrepareWriter also builds the creator, outing information, channel definitions and a
 * temporary file. CloseDataSet then writes a once-per-second global time channel and any dirty
 * outing information, and releases the writer. On the first close it picks the destination: a
 * fixed or RAM drive makes the moved file the working file, while any other location keeps the
 * local file and receives a fresh copy on every later close. m_writer is null between updates, so
 * every update reopens the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;
using DordaVio.Toolset.Telemetry.Service.Data;
using EventData = DordaVio.Toolset.Telemetry.Service.Data.EventData;

namespace DordaVio.Toolset.Telemetry.Service
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "Disposed in Dispose method."),
     System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "May not refactor the class.")]
    internal sealed class TelemetryLogger : TelemetryConsumer<PdsFileCreator>
    {
        /// <summary>
        /// Pause between move or copy attempts that fail with an IOException. With 10 attempts
        /// there are at most 9 pauses, about 4.5 seconds in all.
        /// </summary>
        private static readonly TimeSpan s_retryTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Reports where the logged data can be found: the temporary path, the final local path or
        /// the remote copy path.
        /// </summary>
        private readonly Action<string> m_updateLoggingFileName;

        /// <summary>
        /// Open only while an update runs. CloseDataSet disposes it and sets it to null so the file
        /// handle is free for File.Move or File.Copy.
        /// </summary>
        private PdsFileWriter m_writer;
        /// <summary>
        /// Created once, on the first PrepareWriter call that passes the setup check. It keeps the
        /// channel definitions across updates and is disposed only in Dispose.
        /// </summary>
        private PdsFileCreator m_creator;
        /// <summary>
        /// Starts true so the first close writes outing information. The change handlers set it
        /// again so the next close rewrites it.
        /// </summary>
        private bool m_outingInformationDirty = true;

        /// <summary>
        /// The file the writer works on. It starts empty, which selects a temporary file, and
        /// becomes the final path after a local move.
        /// </summary>
        private string m_localLoggingFilePath;
        /// <summary>
        /// Set only when the destination is removable, network or UNC. Later closes copy the
        /// working file to this path.
        /// </summary>
        private string m_remoteLoggingFilePath;
        /// <summary>
        /// Cleared only after the working file has been moved to its final local path, so OnStop
        /// keeps that file instead of deleting it.
        /// </summary>
        private bool m_deleteLoggingFileOnShutdown = true;
        /// <summary>
        /// Set after the first close that had an open writer, even when the transfer failed, so the
        /// destination is chosen only once.
        /// </summary>
        private bool m_haveUpdatedLoggedDataFile;

        private readonly IDeviceCategoryCache m_deviceCategoryCache;
        private OutingInformation m_outingInformation;

        #region Global Time Channel Data

        /// <summary>
        /// A ring buffer of this size raises Full when it fills, and its contents are flushed as
        /// one global time block of up to 16384 one-second samples.
        /// </summary>
        private const int s_maxGlobalTimeBlockSize = 16384;

        /// <summary>
        /// long.MaxValue means no channel block has been written since the global time channel was
        /// last updated. Otherwise it holds ticks rounded up to a whole second.
        /// </summary>
        private long m_nextGlobalTimeBlockStartTime = long.MaxValue;
        /// <summary>
        /// Starts at long.MinValue so the first block end always replaces it. It holds the latest
        /// block end seen.
        /// </summary>
        private long m_nextGlobalTimeBlockEndTime = long.MinValue;

        #endregion Global Time Channel Data

        #region Channel Data

        /// <summary>
        /// Each lock covers only Add and the swap of the list reference, so adding blocks is held
        /// up only while a list is replaced, not while data is written to disk.
        /// </summary>
        private readonly object m_channelBlockDataLock = new object();
        private List<ChannelDataBlock> m_channelBlockData = new List<ChannelDataBlock>();
        private readonly object m_eventDataLock = new object();
        private List<EventData> m_eventData = new List<EventData>();

        #endregion Channel Data

        /// <summary>
        /// deviceCategoryCache is checked here because PrepareWriter relies on it.
        /// updateLoggingFileName is not checked, yet PrepareWriter and CloseDataSet call it.
        /// </summary>
        internal TelemetryLogger(
            TelemetryOuting outing,
            PCPrivateDataSetCache pcPrivateDataSetCache,
            IDeviceCategoryCache deviceCategoryCache,
            IChannelDatabase channelDatabase,
            OffloadOptions offloadOptions,
            OutingNumber outingNumber,
            BitField[] receptionStatusBitFields,
            Action<LoggingStatus> updateLoggingStatus,
            Action<string> updateLoggingFileName) :
            base(
                "Telemetry Logging",
                outing,
                pcPrivateDataSetCache,
                channelDatabase,
                offloadOptions,
                outingNumber,
                receptionStatusBitFields,
                updateLoggingStatus,
                isTelemetryOuting: true)
        {
            if (deviceCategoryCache == null)
                throw new ArgumentNullException(nameof(deviceCategoryCache));

            m_updateLoggingFileName = updateLoggingFileName;
            m_deviceCategoryCache = deviceCategoryCache;
        }

        /// <summary>
        /// The base class is disposed first; the creator is disposed afterwards and only when
        /// disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Dispose of the m_creator it would otherwise leak its PdsFileWriter
                if (m_creator != null)
                {
                    m_creator.Dispose();
                    m_creator = null;
                }
            }
        }

        /// <summary>
        /// Queued blocks wait for the next UpdateChannelBlockData.
        /// AddGlobalTimeChannelBlockFromBuffer also uses this method to requeue a block when the
        /// writer cannot be opened but the error was not fatal.
        /// </summary>
        internal void AddChannelBlockData(ChannelDataBlock data)
        {
            lock (m_channelBlockDataLock)
                m_channelBlockData.Add(data);
        }

        internal void AddEventData(EventData data)
        {
            lock (m_eventDataLock)
                m_eventData.Add(data);
        }

        protected override PdsFileCreator Creator
        {
            get { return m_creator; }
        }
    
        /// <summary>
        /// The writer is prepared before the queue is taken. If opening fails without a fatal
        /// error, the blocks stay queued for the next update; after a fatal error they are
        /// discarded.
        /// </summary>
        private void UpdateChannelBlockData()
        {
            if (PrepareWriter(out bool fatalError))
            {
                // An empty list is installed under the lock and the old list is written outside
                // it. New blocks therefore go into the next batch instead of waiting for the disk
                // writes.
                List<ChannelDataBlock> data = new List<ChannelDataBlock>();
                // Local scope to encapsulate the lock because we use data below
                lock (m_channelBlockDataLock)
                {
                    var oldData = m_channelBlockData;
                    m_channelBlockData = data;
                    data = oldData;
                }

                foreach (ChannelDataBlock block in data)
                {
                    block.Write(m_writer);

                    // The first block since the last global time update sets the start to
                    // block.Start rounded up to the next whole second (1e7 ticks per second). For
                    // example, Start = 12,345,678 ticks (1.23 s) rounds to 20,000,000; a Start of
                    // exactly 30,000,000 stays as it is.
                    if (m_nextGlobalTimeBlockStartTime == long.MaxValue)
                        m_nextGlobalTimeBlockStartTime = (long)Math.Ceiling(block.Start / 1e7) * TimeSpan.TicksPerSecond;

                    // Only the latest end is kept. Together with the start it sets the span that
                    // UpdateGlobalTimeChannel fills with one sample per second.
                    if (m_nextGlobalTimeBlockEndTime < block.End)
                        m_nextGlobalTimeBlockEndTime = block.End;
                }
            }
            else if (fatalError)
            {
                lock (m_channelBlockDataLock)
                    m_channelBlockData.Clear();
            }
        }

        /// <summary>
        /// Uses the same pattern as UpdateChannelBlockData: events stay queued when the writer
        /// cannot be opened for a non-fatal reason, and are dropped after a fatal one.
        /// </summary>
        private void UpdateEventData()
        {
            if (PrepareWriter(out bool fatalError))
            {
                List<EventData> data = new List<EventData>();
                // Local scope to encapsulate the lock because we use data below
                lock (m_eventDataLock) 
                {
                    var oldData = m_eventData;
                    m_eventData = data;
                    data = oldData;
                }

                foreach (EventData block in data)
                {
                    // Each event's Id is passed to the base class before the event is written.
                    OnCheckIsStaticTest(block.Id);

					// The timestamp is shifted by Time.EpochTimeDifferenceSeconds, the same offset
					// added to the global time channel values, so both use one epoch.
					m_writer.AddEvent(block.Name, block.Timestamp + Time.EpochTimeDifferenceSeconds, block.Message, block.Source, block.Priority, block.Information, null);
                }
            }
            else if (fatalError)
            {
                lock (m_eventDataLock) 
                    m_eventData.Clear();
            }
        }

        /// <summary>
        /// Installs fresh lists so anything queued before the start is not written.
        /// </summary>
        protected override void OnStart()
        {
            lock (m_channelBlockDataLock)
                m_channelBlockData = new List<ChannelDataBlock>();
            lock (m_eventDataLock)
                m_eventData = new List<EventData>();
        }

        /// <summary>
        /// Only marks the outing information as dirty; it is written at the next CloseDataSet that
        /// has an open writer.
        /// </summary>
        protected override void OnIsStaticTestChanged()
        {
            // Force outing information to be re-written
            m_outingInformationDirty = true;
        }

        /// <summary>
        /// CloseDataSet acts only while a writer is open. The working file is then deleted unless
        /// it was moved to a final local path; in the remote case the temporary file goes and the
        /// copies remain.
        /// </summary>
        protected override void OnStop()
        {
            CloseDataSet();

            if (m_deleteLoggingFileOnShutdown)
                m_localLoggingFilePath.TryDelete();
        }

        /// <summary>
        /// Returns true when a writer is open, reusing one that is already open. fatalError becomes
        /// true only when the setup is missing or a DataAccessException occurs; both cases also
        /// stop logging. A false result without fatalError means every lock-timeout retry failed,
        /// so callers keep their data queued.
        /// </summary>
        protected override bool PrepareWriter(out bool fatalError)
        {
            fatalError = false;

            if (m_writer == null)
            {
                if (ExtractPCPrivateData())
                {
                    if (string.IsNullOrEmpty(m_localLoggingFilePath))
                    {
                        // If m_localLoggingFilePath is null, we need to create a temporary file to write to
                        m_localLoggingFilePath = Path.GetTempFileName();
                        // GetTempFileName creates an empty file. Deleting it makes the File.Exists
                        // check below choose CreatePdsFile, which adds the blobs, instead of
                        // opening an empty file as an existing PDS file.
                        File.Delete(m_localLoggingFilePath);

                        // Keeps the same rule as the destination path: the directory must exist
                        // before the file is created there.
                        EnsureDirectoryExists(m_localLoggingFilePath);

                        Log.Add(Severity.Information, m_source, "Starting logging of outing {0} in temporary file: {1}", m_outingNumber, m_localLoggingFilePath);
                    }
                    else
                    {
                        // Restoring file - ensure path is updated to m_remoteLoggingFilePath if we used a temporary location
                        m_updateLoggingFileName(m_remoteLoggingFilePath ?? m_localLoggingFilePath);
                        // Reached on every update after the first, because the writer is released
                        // at each close and the path is already set.
                        Log.Add(Severity.Information, m_source, "Re-opening outing {0} at: {1}", m_outingNumber, m_localLoggingFilePath);
                    }

                    // Built only once, because channel definitions and outing information must not
                    // be added again when the file is reopened.
                    if (m_creator == null)
                    {
                        m_creator = new PdsFileCreator();
                        string deviceCategory;
                        // A device category from the offload properties wins; otherwise the
                        // cache's default for the setup information metadata is used.
                        if (OffloadProperties != null && !string.IsNullOrEmpty(OffloadProperties.DeviceCategory))
                            deviceCategory = OffloadProperties.DeviceCategory;
                        else
                            deviceCategory = m_deviceCategoryCache.ObtainDefaultDeviceCategory(SetupInformationDataSet.MetadataName);

                        m_outingInformation = new OutingInformation
                        {
                            SessionNumber = m_offloadOptions.Session,
                            Location = m_offloadOptions.Location,
                            DeviceCategory = deviceCategory,
                            IsTelemetryOuting = true,
                            OutingCreationTime = DateTime.Now
                        };
                        // Runs after m_creator is assigned, because AddChannelDefinition registers
                        // each channel on m_creator and would fail while it is null.
                        SetGroups();
                        AddChannelDefinitions(createDISCreator: false);
                    }
                    int retryCount = 1;
                    // The equation calculates the number of locked retries that are spaced Timeout seconds apart to span the UpdateInterval.
                    // We use the Floor function to ensure that retries do not overrun UpdateInterval
                    // The minus 1 is to correct for the existing retry loop in which the first retry occurs after 0 seconds
                    int retryNumber = (int)Math.Floor(UpdateInterval.TotalSeconds / PdsFileCreator.Timeout.TotalSeconds) - 1;
                    do
                    {
                        try
                        {
                            if (File.Exists(m_localLoggingFilePath))
                            {
                                // Reopening an existing file keeps what earlier updates wrote; its
                                // blobs were added when it was created.
                                m_writer = m_creator.OpenExistingPdsFile(m_localLoggingFilePath, IsLittleEndian);
                            }
                            else
                            {
                                m_writer = m_creator.CreatePdsFile(m_localLoggingFilePath, IsLittleEndian);
                                // Blobs are added only to a newly created file, after m_writer is
                                // assigned; OnAddBlob skips writing while m_writer is null.
                                AddBlobs();
                            }
                        }
                        catch (LockTimeoutDataAccessException)
                        {
                            // A lock timeout is not fatal; the loop tries again until retryNumber
                            // attempts have been made.
                            Log.Add(Severity.Information, m_source, "Failed to open file {0} as it has been locked by another process, retrying. Attempt {1}/{2}", m_localLoggingFilePath , retryCount, retryNumber);
                        }
                        catch (DataAccessException e)
                        {
                            // Any other data access error stops logging and ends the loop through
                            // fatalError.
                            Stop();
                            m_updateStatus(LoggingStatus.FailedToCreateFile);
                            Log.Add(Severity.Error, m_source, "Failed to create PDS file: {0}", e.Message);
                            fatalError = true;
                        }
                        retryCount++;
                    } while (m_writer == null && !fatalError && retryCount <= retryNumber);
                }
                else
                {
                    Stop();
                    m_updateStatus(LoggingStatus.NoSetup);
                    Log.Add(Severity.Error, m_source, "Setup not present in PC Private cache; {0}", m_setupIdentifier);
                    fatalError = true;
                }
            }

            return m_writer != null;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent directories.
        /// </summary>
        private static void EnsureDirectoryExists(string filePath)
        {
            string directoryName = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);
        }

        /// <summary>
        /// Runs at the end of every update and on stop. It writes global time and outing
        /// information, releases the writer, and moves or copies the file. Logging stops if the
        /// transfer did not succeed.
        /// </summary>
        private void CloseDataSet()
        {
            bool moveLoggingResult = false;
            if (m_writer != null)
            {
                // Update the GlobalTime channel
                UpdateGlobalTimeChannel();

                // Update the outing information if required
                if (m_outingInformationDirty)
                {
                    // The flag is cleared before the write, so a change handler that fires later
                    // marks the information dirty again for the next close.
                    m_outingInformationDirty = false;
                    UpdateOutingInformation(m_outingInformation);

                    var info = m_outingInformation.ToPdsOutingInformation(false);
                    m_writer.SetOutingInformation(info);
                }

                // Move the logged data
                string sourceLocation;
                string destinationLocation;
                bool moveFile;
                if (!m_haveUpdatedLoggedDataFile)
                {
                    sourceLocation = m_localLoggingFilePath;
                    // The final path is generated from the outing information, so the outing
                    // information must be updated before this point.
                    destinationLocation = m_offloadOptions.GeneratePdsFilePath(m_outingInformation);

                    // The file is moved only to a final location on a local drive; a remote one gets copies
                    moveFile = true;

                    // Modify generated file name if there would otherwise be a collision
                    string desination = destinationLocation;
                    string directory = Path.GetDirectoryName(destinationLocation);
                    string fileName = Path.GetFileNameWithoutExtension(destinationLocation);
                    string extension = Path.GetExtension(destinationLocation);
                    int fileNumber = 1;
                    // Example: if Run.pds exists, Run (1).pds is tried, then Run (2).pds, and so
                    // on until a free name is found. The separator is always a backslash.
                    while (File.Exists(desination))
                    {
                        desination = $"{directory}\\{fileName} ({fileNumber}){extension}";
                        fileNumber++;
                    }
                    destinationLocation = desination;

                    try
                    {
                        // IsRemovablePath can throw the exceptions caught below for a bad path.
                        // Setting destinationLocation to null skips the transfer and leaves
                        // moveLoggingResult false, so logging stops.
                        if (IsRemovablePath(destinationLocation))
                        {
                            // The working file stays in the temporary location and is copied to
                            // this path at every close.
                            m_remoteLoggingFilePath = destinationLocation;
                            moveFile = false;
                            Log.Add(Severity.Information, m_source, "Remote Logging initiated for outing {0} at: {1}", m_outingNumber, m_localLoggingFilePath);
                            m_updateLoggingFileName(m_remoteLoggingFilePath);
                        }
                        else
                        {
                            // After the move, the final path becomes the working file, so later
                            // updates reopen it there and OnStop keeps it.
                            m_localLoggingFilePath = destinationLocation;
                            m_deleteLoggingFileOnShutdown = false;
                            Log.Add(Severity.Information, m_source, "Changing outing {0} to final logging location: {1}", m_outingNumber, m_localLoggingFilePath);
                            m_updateLoggingFileName(m_localLoggingFilePath);
                        }
                        moveLoggingResult = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        m_updateStatus(LoggingStatus.AccessDenied);
                        Log.Add(Severity.Error, m_source, "Access Denied: {0}", destinationLocation);
                        destinationLocation = null;
                    }
                    catch (ArgumentException)
                    {
                        m_updateStatus(LoggingStatus.PathContainsInvalidCharacters);
                        Log.Add(Severity.Error, m_source, "Invalid characters in destination: {0}", destinationLocation);
                        destinationLocation = null;
                    }
                    catch (PathTooLongException)
                    {
                        m_updateStatus(LoggingStatus.PathTooLong);
                        Log.Add(Severity.Error, m_source, "Path Too Long: {0}", destinationLocation);
                        destinationLocation = null;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        m_updateStatus(LoggingStatus.DestinationDirectoryDoesNotExist);
                        Log.Add(Severity.Error, m_source, "Directory Not Found: {0}", destinationLocation);
                        destinationLocation = null;
                    }
                    catch (NotSupportedException)
                    {
                        m_updateStatus(LoggingStatus.InvalidPath);
                        Log.Add(Severity.Error, m_source, "Invalid Path Format: {0}", destinationLocation);
                        destinationLocation = null;
                    }
                }
                else
                {
                    // On later closes the destination is the remote path. After a local move it is
                    // null, so no transfer happens, yet moveLoggingResult stays true and logging
                    // continues.
                    sourceLocation = m_localLoggingFilePath;
                    destinationLocation = m_remoteLoggingFilePath;

                    // File exists in correct location so there is no need for it to be moved
                    moveFile = false;

                    // We've already determined the destination file so we should attempt to write it
                    moveLoggingResult = true;
                }

                // Attempt to release the logged data file handle in case we need to move the file
                if (m_writer != null)
                {
                    // The handle must be closed before File.Move or File.Copy can use the file,
                    // and it forces the next update to reopen the file through PrepareWriter.
                    m_writer.Dispose();
                    m_writer = null;
                }

                // Perform the actual file copy/move operation
                if (moveLoggingResult && !string.IsNullOrEmpty(destinationLocation))
                {
                    // Reset so that only a completed transfer, or running out of IOException
                    // retries, counts as success.
                    moveLoggingResult = false;
                    bool unrecoverable = false;
                    int retryCount = 1;
                    // We desire to retry 10 times with a pause of 500ms in between the retries
                    int retryNumber = 10;
                    do
                    {
                        try
                        {
                            EnsureDirectoryExists(destinationLocation);

                            if (moveFile)
                            {
                                Log.Add(Severity.Information, m_source, "Moving logged telemetry data from: '{0}' to: '{1}'", sourceLocation, destinationLocation);
                                File.Move(sourceLocation, destinationLocation);
                            }
                            else
                            {
                                Log.Add(Severity.Information, m_source, "Copying logged telemetry data from: '{0}' to: '{1}'", sourceLocation, destinationLocation);
                                // Overwrite is true because every update replaces the earlier
                                // remote copy.
                                File.Copy(sourceLocation, destinationLocation, true);
                            }

                            Log.Add(Severity.Information, m_source, "Transfer complete");

                            moveLoggingResult = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            m_updateStatus(LoggingStatus.AccessDenied);
                            Log.Add(Severity.Error, m_source, "Access Denied: {0}", destinationLocation);
                            unrecoverable = true;
                        }
                        catch (ArgumentException)
                        {
                            m_updateStatus(LoggingStatus.PathContainsInvalidCharacters);
                            Log.Add(Severity.Error, m_source, "Invalid characters in destination: {0}", destinationLocation);
                            unrecoverable = true;
                        }
                        catch (PathTooLongException)
                        {
                            m_updateStatus(LoggingStatus.PathTooLong);
                            Log.Add(Severity.Error, m_source, "Path Too Long: {0}", destinationLocation);
                            unrecoverable = true;
                        }
                        catch (DirectoryNotFoundException)
                        {
                            m_updateStatus(LoggingStatus.DestinationDirectoryDoesNotExist);
                            Log.Add(Severity.Error, m_source, "Directory Not Found: {0}", destinationLocation);
                            unrecoverable = true;
                        }
                        catch (NotSupportedException)
                        {
                            m_updateStatus(LoggingStatus.InvalidPath);
                            Log.Add(Severity.Error, m_source, "Invalid Path Format: {0}", destinationLocation);
                            unrecoverable = true;
                        }
                        catch (IOException)
                        {
                            // Only an IOException is retried, waiting 500 ms between attempts. On
                            // the tenth attempt moveLoggingResult is set to true without a
                            // transfer, so logging goes on with the FileLocked status.
                            m_updateStatus(LoggingStatus.FileLocked);
                            Log.Add(Severity.Information, m_source, "{0} could not be updated. It may have been locked open by another process, retrying {1}/{2}", destinationLocation, retryCount, retryNumber);
                            if (retryCount == retryNumber)
                                moveLoggingResult = true;
                            else
                                Thread.Sleep(s_retryTimeout);
                        }
                        retryCount++;

                    } while (!moveLoggingResult && !unrecoverable && retryCount <= retryNumber);
                }

                // Stops logging when destination selection failed or an unrecoverable transfer
                // error occurred.
                if (!moveLoggingResult)
                    Stop();

                // Never update again - even in the case of failing to log the file
                m_haveUpdatedLoggedDataFile = true;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2002:Do not lock on objects with weak identities",
        Justification = "False positive from DriveInfo type."),
         System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
        Justification = "May not refactor the method.")]
        private bool IsRemovablePath(string path)
        {
            // UNC path
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return true;

            // Local path
            DriveInfo driveInfo = new DriveInfo(new FileInfo(path).FullName.Substring(0, 1));
            switch (driveInfo.DriveType)
            {
                case DriveType.Fixed:
                case DriveType.Ram:
                    return false;
                case DriveType.CDRom:
                case DriveType.Network:
                case DriveType.Removable:
                    return true;
                case DriveType.NoRootDirectory:
                case DriveType.Unknown:
                    Log.Add(Severity.Warning, m_source, "Unknown drive type encountered in offload path: {0}", path);
                    return true;
                default:
                    throw new UnexpectedEnumValueException(nameof(DriveType), (int)driveInfo.DriveType, typeof(DriveType));
            }
        }

        /// <summary>
        /// The outing information is marked dirty before the base handler runs.
        /// </summary>
        protected override void OnOffloadPropertiesChanged(DeviceOffloadProperties oldValue, DeviceOffloadProperties newValue)
        {
            // Outing Information should include the new OffloadProperties, Force it to be rewritten.
            m_outingInformationDirty = true;
            base.OnOffloadPropertiesChanged(oldValue, newValue);
        }

        /// <summary>
        /// The outing information is marked dirty before the base handler runs.
        /// </summary>
        protected override void OnDeviceInformationChanged(DeviceInformation oldValue, DeviceInformation newValue)
        {
            // Outing Information should include the new DeviceInformation, Force it to be rewritten.
            m_outingInformationDirty = true;
            base.OnDeviceInformationChanged(oldValue, newValue);
        }

        /// <summary>
        /// Channel blocks are written before events, and CloseDataSet comes last because it writes
        /// the global time channel and releases the writer for the transfer.
        /// </summary>
        protected override void OnUpdateData()
        {
            Log.Add(Severity.Information, m_source, "Updating Telemetry Outing {0}", m_outingNumber);

            UpdateChannelBlockData();
            UpdateEventData();

            m_updateStatus(LoggingStatus.UpdatingFile);

            CloseDataSet();

            Log.Add(Severity.Information, m_source, "Finished Updating Telemetry Outing {0}", m_outingNumber);
        }

        /// <summary>
        /// Writes one uint per whole second from the start to the end, each value being that second
        /// plus the epoch offset. Example: a start of 20,000,000 ticks and an end of 45,000,000
        /// give seconds 2, 3 and 4, so 3 samples. The next start becomes 50,000,000.
        /// </summary>
        private void UpdateGlobalTimeChannel()
        {
            if (m_nextGlobalTimeBlockStartTime < long.MaxValue)
            {
                RingBuffer<uint> data = new RingBuffer<uint>(s_maxGlobalTimeBlockSize);
                long blockStartTime = m_nextGlobalTimeBlockStartTime;
                // The handler changes the captured blockStartTime, so after every full flush of
                // 16384 samples, the final call below starts at the advanced time.
                data.Full += delegate(object sender, EventArgs e)
                {
                    RingBuffer<uint> rb = (RingBuffer<uint>)sender;
                    int count = AddGlobalTimeChannelBlockFromBuffer(rb, blockStartTime);
                    rb.Clear();
                    blockStartTime += count * TimeSpan.TicksPerSecond;
                };

                long firstTime = m_nextGlobalTimeBlockStartTime / TimeSpan.TicksPerSecond;
                long lastTime = m_nextGlobalTimeBlockEndTime / TimeSpan.TicksPerSecond;
                long secondCount = lastTime - firstTime + 1;
                uint current = (uint)(firstTime + Time.EpochTimeDifferenceSeconds);
                for (long i = 0; i < secondCount; i++)
                {
                    data.Add(current);
                    current++;
                }

                // Flushes the rest of the buffer; a buffer that is already empty writes nothing.
                AddGlobalTimeChannelBlockFromBuffer(data, blockStartTime);
                m_nextGlobalTimeBlockStartTime = (lastTime + 1) * TimeSpan.TicksPerSecond;
            }
        }

        private int AddGlobalTimeChannelBlockFromBuffer(RingBuffer<uint> data, long blockStartTime)
        {
            int size = data.Count;
            if (size > 0)
            {
                // 10000000L equals TimeSpan.TicksPerSecond, which matches the one-second step
                // between the values.
                UnsignedIntegerChannelDataBlock block = new UnsignedIntegerChannelDataBlock(Resources.GlobalTimeChannelName, blockStartTime, 10000000L, true, data.ToArray());

                // Called from CloseDataSet, where the writer is normally open. If it cannot be
                // opened and the error is not fatal, the block is queued for the next update.
                if (PrepareWriter(out bool fatalError))
                {
                    block.Write(m_writer);
                }
                else if (!fatalError)
                {
                    AddChannelBlockData(block);
                }
            }

            return size;
        }

        /// <summary>
        /// Each channel type maps to a creator call. A channel without a Quantity uses its UserUnit
        /// instead. Watch channels are not supported.
        /// </summary>
        protected override void AddChannelDefinition(ChannelInformation channelInfo, ChannelDisplayProperties properties, bool isWatch)
        {
            if (channelInfo == null)
                throw new ArgumentNullException(nameof(channelInfo));

            if (isWatch)
                throw new NotSupportedException();

            switch (channelInfo.ChannelType)
            {
                case ChannelType.Basic :
                    if (channelInfo.Quantity == Quantity.None)
                        m_creator.AddBasicChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(), channelInfo.UserUnit, properties, channelInfo.Groups);
                    else
                        m_creator.AddBasicChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(), channelInfo.Quantity, properties, channelInfo.Groups);
                    break;
                case ChannelType.Normalized:
                    if (channelInfo.Quantity == Quantity.None)
                        m_creator.AddNormalizedChannel(channelInfo.Name, channelInfo.RawDataType.ToDataAccessDataType(), channelInfo.DataType.ToDataAccessDataType(), channelInfo.UserUnit, channelInfo.NormalizationGain, channelInfo.NormalizationOffset, properties, channelInfo.Groups);
                    else
                        m_creator.AddNormalizedChannel(channelInfo.Name, channelInfo.RawDataType.ToDataAccessDataType(), channelInfo.DataType.ToDataAccessDataType(), channelInfo.Quantity, channelInfo.NormalizationGain, channelInfo.NormalizationOffset, properties, channelInfo.Groups);
                    break;
                case ChannelType.Math:
                    if (channelInfo.Quantity == Quantity.None)
                        m_creator.AddMathChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(), channelInfo.UserUnit, channelInfo.Pcode, properties, channelInfo.Groups);
                    else
                        m_creator.AddMathChannel(channelInfo.Name, channelInfo.DataType.ToDataAccessDataType(), channelInfo.Quantity, channelInfo.Pcode, properties, channelInfo.Groups);
                    break;
                default :
                    throw new UnexpectedEnumValueException(nameof(ChannelType), (int)channelInfo.ChannelType, typeof(ChannelType));
            }
        }

        /// <summary>
        /// Rejects empty names and null or empty data, both with ArgumentNullException. Valid blobs
        /// are dropped when no writer is open.
        /// </summary>
        protected override void OnAddBlob(string name, Guid type, byte[] data)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (data == null || !data.Any())
                throw new ArgumentNullException(nameof(data));

            if (m_writer != null)
            {
                m_writer.AddBlob(name, type, data);
            }
        }
    }
}

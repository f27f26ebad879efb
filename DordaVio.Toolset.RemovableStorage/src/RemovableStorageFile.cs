using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Supports a <see cref="RemovableStorageFile"/> that can be used for ASAP delivery of data to the pit wall
    /// </summary>
    public class RemovableStorageFile : IDisposable
    {
        private bool m_isDisposed;
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        #region Constructors

        /// <summary>
        /// Create an instance based on configuration options
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="configuration"></param>
        public RemovableStorageFile(string filePath, DeviceConfiguration configuration)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            if (configuration.AllocatedChunks > s_maximumFileSizeInChunks)
            {
                throw new NotSupportedException($"The file size in chunks must not exceed the maximum, {s_maximumFileSizeInChunks}");
            }
            if (!ValidateChunkSize(configuration.ChunkSize))
            {
                throw new NotSupportedException($"The chunk size must be a power of 2 greater than or equal to {s_minimumChunkSize}");
            }
            if (configuration.SourceDeviceInfo == null)
            {
                throw new NotSupportedException("The source device info must not be null");
            }
            if (configuration.SetupRecordChunkCount == 0)
            {
                throw new NotSupportedException("The number of setup record chunks must be greater than 0");
            }
            if (configuration.SetupDataChunkCount == 0)
            {
                throw new NotSupportedException("The number of setup data chunks must be greater than 0");
            }
            if (configuration.SetupFiles == null || !configuration.SetupFiles.Any())
            {
                throw new NotSupportedException("The setup file sources must not be null or empty");
            }
            if (configuration.StandardLoggerCount == 0)
            {
                throw new NotSupportedException("The number of standard loggers must be greater than 0");
            }
            if (configuration.ScrutineeringFraction < 0.0)
            {
                throw new NotSupportedException("The fraction of logging space allocated for scrutineering cannot be negative");
            }
            if (configuration.ScrutineeringFraction >= 1.0)
            {
                throw new NotSupportedException("The fraction of logging space allocated for scrutineering must be less than 1.0");
            }
            if (configuration.MaximumStandardLoggerOutingRecordCount == 0)
            {
                throw new NotSupportedException("The number of outing records for standard loggers must be greater than 0");
            }
            if (configuration.ScrutineeringFraction > 0.0 && configuration.MaximumScrutineeringLoggerOutingRecordCount == 0)
            {
                throw new NotSupportedException("The number of outing records for scrutineering loggers must be greater than 0");
            }

            FilePath = filePath;
            FileSizeInChunks = configuration.AllocatedChunks;

            uint initCode = (uint)(DateTime.Now.Ticks + 1);

            HeaderChunk = new HeaderChunk(configuration, initCode);
        }

        /// <summary>
        /// Create an instance based on an existing file
        /// </summary>
        /// <param name="filePath"></param>
        public RemovableStorageFile(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }
            FilePath = filePath;
            m_isPersisted = true;
            using (Stream f = File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                ByteStreamReader reader = new ByteStreamReader(f, self_managed: true);
                HeaderChunk = new HeaderChunk(reader);
                if (!HeaderChunk.IsChecksumValid)
                {
                    throw new IOException("The file header is corrupt");
                }
                if (!ValidateChunkSize(HeaderChunk.ChunkSize))
                {
                    throw new IOException($"The chunk size must be a power of 2 greater than or equal to {s_minimumChunkSize}");
                }
                if (f.Length > (long)((ulong)s_maximumFileSizeInChunks * HeaderChunk.ChunkSize))
                {
                    throw new IOException($"The file size in chunks must not exceed the maximum, {s_maximumFileSizeInChunks}");
                }
                if (f.Length % HeaderChunk.ChunkSize != 0)
                {
                    throw new IOException("The file must must be a whole number of chunks");
                }
                FileSizeInChunks = (UInt32)(f.Length / HeaderChunk.ChunkSize);
            }
        }

        #endregion

        #region Lifecycle Members

        /// <summary>
        /// Dispose this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose this instance
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_isDisposed)
            {
                foreach (IDisposable outing in m_outings.OfType<IDisposable>())
                {
                    outing.Dispose();
                }
                m_outings.Clear();
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the File Path of this instance
        /// </summary>
        public string FilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the File Size in Chunks of this instance
        /// </summary>
        public uint FileSizeInChunks
        {
            get;
            private set;
        }

        #endregion

        #region Data Members

        /// <summary>
        /// Gets the Maximum File Size in Chunks allowed in this instance
        /// </summary>
        public static uint MaximumFileSizeInChunks
        {
#if NETCF
            [MethodImpl( MethodImplOptions.NoInlining )]
#else
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
#endif
            get { return s_maximumFileSizeInChunks; }
        }

        /// <summary>
        /// Gets the Header Chunk of this instance
        /// </summary>
        public HeaderChunk HeaderChunk
        {
            get;
            private set;
        }

        private bool m_isPersisted;
        private const uint s_maximumFileSizeInChunks = UInt32.MaxValue;
        private const uint s_minimumChunkSize = 512;
        private const uint s_sixteenMiB = 16777216;

        private Dictionary<Guid, MetadataKey> m_setupIdToMetadataKey = new Dictionary<Guid, MetadataKey>();
        private readonly ObservableCollection<IOuting> m_outings = new ObservableCollection<IOuting>();
        /// <summary>
        /// Gets the collection of outings available on this instance
        /// </summary>
        public ObservableCollection<IOuting> Outings { get { return m_outings; } }

        internal Dictionary<Guid, MetadataKey> SetupIdToMetadataKey { get { return m_setupIdToMetadataKey; } }

        #endregion

        #region Write To File

        /// <summary>
        /// Write this instance to the file. This can only be done once, subsequently the file has been persisted
        /// </summary>
        /// <param name="totalBytesToWriteCallback">Invoked with the total number of bytes that will be written as information becomes available</param>
        /// <param name="bytesWrittenCallback">Invoked with the total number of bytes that have been written, and will be called periodically until the file has been completely written</param>
        /// <param name="cancellationToken">A token that can be used to halt the writing of the data to the file</param>
        public void Save(Action<long> totalBytesToWriteCallback, Action<long> bytesWrittenCallback, CancellationToken cancellationToken)
        {
            if (m_isPersisted)
            {
                throw new NotSupportedException();
            }
            if (m_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RemovableStorageFile));
            }
            bool save_success = false;
            long file_length = (long)FileSizeInChunks * HeaderChunk.ChunkSize;
            try
            {
                // The path may not exist if the device has just been discovered, or if the drive has been lost between runs
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            }
            catch (UnauthorizedAccessException)
            {
                // Continue and see whether the drive has been lost and has re-appeared since the last run. Anything serious should be caught by the stream
            }
            bool is_file_created = FastFileCreator.CreateFile(FilePath, file_length);
            FileOptions options = FileOptions.WriteThrough;
            using (FileStream f = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, (int)HeaderChunk.ChunkSize, options))
            {
                ByteStreamWriter writer = new ByteStreamWriter(f, self_managed: true);
                HeaderChunk.Write(writer);
                if (is_file_created)
                {
                    save_success = true;
                }
                else
                {
                    long data_position = (long)(Math.Ceiling((double)HeaderChunk.Size / HeaderChunk.ChunkSize) * HeaderChunk.ChunkSize);
                    totalBytesToWriteCallback(file_length);
                    bytesWrittenCallback(data_position);
                    f.Position = data_position;
                    byte[] empty_bytes = new byte[s_sixteenMiB];
                    long remaining_bytes = file_length - data_position;
                    while (remaining_bytes > 0 && (cancellationToken == CancellationToken.None || !cancellationToken.IsCancellationRequested))
                    {
                        long bytes_to_write = Math.Min(remaining_bytes, empty_bytes.Length);
                        f.Write(empty_bytes, 0, (int)bytes_to_write);
                        remaining_bytes -= bytes_to_write;
                        bytesWrittenCallback(f.Length);
                    }
                    if (remaining_bytes == 0 && file_length == f.Length)
                    {
                        save_success = true;
                    }
                }
            }
            if (!save_success)
            {
                FileExtensions.TryDelete(FilePath);
            }
            m_isPersisted = save_success;
        }

        #endregion

        #region Write To File

        /// <summary>
        /// Write a chunk to the file
        /// </summary>
        /// <param name="chunk"></param>
        public void WriteChunk(Chunk chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException(nameof(chunk));
            }
            if (!m_isPersisted)
            {
                throw new NotSupportedException();
            }
            if (m_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RemovableStorageFile));
            }
            if (chunk.ChunkSize != HeaderChunk.ChunkSize)
            {
                throw new ArgumentException("Chunk has an incorrect size for this storage file", nameof(chunk));
            }
            if (chunk.InitCode != HeaderChunk.InitCode)
            {
                throw new ArgumentException("Chunk is not valid for this storage file", nameof(chunk));
            }
            if (chunk.ChunkIndex >= FileSizeInChunks)
            {
                throw new ArgumentException("Chunk exists outside of the bounds of this storage file", nameof(chunk));
            }
            using (Stream f = File.Open(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                ByteStreamWriter writer = new ByteStreamWriter(f, self_managed: true);
                chunk.Write(writer);
            }
        }

        private static bool ValidateChunkSize(uint chunkSize)
        {
            return chunkSize >= s_minimumChunkSize && (chunkSize & (chunkSize-1)) == 0;
        }

        #endregion

        #region Read From File

        /// <summary>
        /// Read a file for the supplied outing candidates and add into the Outings collection
        /// </summary>
        /// <param name="loggerType"></param>
        /// <param name="offloadOptions"></param>
        /// <param name="offloadSettings"></param>
        public void RefreshOutings(LoggerType loggerType, OffloadOptions offloadOptions, IOffloadSettings offloadSettings, CancellationToken cancellationToken)
        {
            if (offloadOptions == null)
            {
                throw new ArgumentNullException(nameof(offloadOptions));
            }
            if (offloadSettings == null)
            {
                throw new ArgumentNullException(nameof(offloadSettings));
            }
            if (m_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RemovableStorageFile));
            }
            InvokeOnDispatcher(
                () =>
                {
                    foreach (IDisposable outing in m_outings.OfType<IDisposable>())
                    {
                        outing.Dispose();
                    }
                    m_outings.Clear();
                });

            IEnumerable<IOuting> outings = null;
            if (!cancellationToken.IsCancellationRequested)
            {
                Log.Add(Severity.Debug, FilePath, "Searching for {0} outings", loggerType);
                using (Stream f = File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    ByteStreamReader reader = new ByteStreamReader(f, self_managed: true);
                    ReadSetupRecordChunks(reader, offloadSettings, cancellationToken);
                    LoggerInfo logger = HeaderChunk.Loggers.SingleOrDefault(l => l.LoggerType == loggerType);
                    if (logger != null)
                    {
                        ulong first_logger_data_chunk_id, last_logger_data_chunk_id;
                        Chunk.GetChunkIdRange(HeaderChunk.ChunkSize, HeaderChunk.InitCode, reader, logger.FirstDataChunkIndex, logger.LastDataChunkIndex, out first_logger_data_chunk_id, out last_logger_data_chunk_id);
                        Log.Add(Severity.Verbose, FilePath, "Space for {0} outing records in logger", logger.OutingRecordChunkCount);
                        Log.Add(Severity.Verbose, FilePath, "Outing data present with Ids {0} to {1}", first_logger_data_chunk_id, last_logger_data_chunk_id);
                        List<OutingRecordChunk> outing_records = GetOutingRecords(logger, reader, cancellationToken);
                        List<IOuting> outing_list = new List<IOuting>();
                        OutingRecordChunk prev_outing_record = null;
                        foreach (OutingRecordChunk outing_record in outing_records.OrderBy(o => o.ChunkId))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
#region Add For Record
                            if (prev_outing_record != null)
                            {
                                if (offloadSettings.IncludeDeletedOutings || !prev_outing_record.Flags.HasFlag(OutingFlags.MarkedForDeletion))
                                {
                                    ulong firstDataChunkId = Math.Max(prev_outing_record.FirstLoggedDataChunkId, first_logger_data_chunk_id);
                                    ulong lastDataChunkId = outing_record.FirstLoggedDataChunkId - 1;
                                    AddOuting(outing_list, prev_outing_record, loggerType, logger, firstDataChunkId, lastDataChunkId, offloadOptions, offloadSettings, reader, cancellationToken);
                                }
                                else
                                {
                                    Log.Add(Severity.Debug, FilePath, "Outing record {0} has been deleted", prev_outing_record.ChunkId);
                                }
                            }
#endregion
                            prev_outing_record = outing_record;
                        }
#region Add Last
                        if (prev_outing_record != null && !cancellationToken.IsCancellationRequested)
                        {
                            if (offloadSettings.IncludeDeletedOutings || !prev_outing_record.Flags.HasFlag(OutingFlags.MarkedForDeletion))
                            {
                                ulong firstDataChunkId = Math.Max(prev_outing_record.FirstLoggedDataChunkId, first_logger_data_chunk_id);
                                AddOuting(outing_list, prev_outing_record, loggerType, logger, firstDataChunkId, last_logger_data_chunk_id, offloadOptions, offloadSettings, reader, cancellationToken);
                            }
                            else
                            {
                                Log.Add(Severity.Debug, FilePath, "Outing record {0} has been deleted", prev_outing_record.ChunkId);
                            }
                        }
#endregion
                        if (outing_list.Any())
                        {
                            outings = new ReadOnlyCollection<IOuting>(outing_list);
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Warning, FilePath, "No {0} logger configured", loggerType);
                    }
                }
            }
            if (!cancellationToken.IsCancellationRequested && outings != null && outings.Any())
            {
                InvokeOnDispatcher(() => m_outings.AddRange(outings));
            }
        }

        /// <summary>
        /// Runs the action on the dispatcher's thread: at once when called there, as Invoke itself does.
        /// </summary>
        private void InvokeOnDispatcher(Action action)
        {
            if (m_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                m_dispatcher.Invoke(DispatcherPriority.Send, action);
            }
        }

        private void AddOuting(List<IOuting> outingList, OutingRecordChunk outingRecord, LoggerType loggerType, LoggerInfo logger, ulong firstDataChunkId, ulong lastDataChunkId, OffloadOptions offloadOptions, IOffloadSettings offloadSettings, ByteStreamReader reader, CancellationToken cancellationToken)
        {
            UInt32 outingNumber = outingRecord.OutingInfo.OutingNumber;
            if (firstDataChunkId <= lastDataChunkId)
            {
                Log.Add(Severity.Debug, FilePath, "Adding outing {0} for record {1}, data: {2} to {3}", outingNumber, outingRecord.ChunkId, firstDataChunkId, lastDataChunkId);
                TimeSpan duration = GetOutingDuration(outingNumber, firstDataChunkId, lastDataChunkId, logger.DataChunkCount, logger.FirstDataChunkIndex, reader, cancellationToken);
                outingList.Add(new Outing(outingRecord, firstDataChunkId, lastDataChunkId, duration, logger, this, offloadOptions, offloadSettings, loggerType, m_dispatcher));
            }
            else
            {
                Log.Add(Severity.Debug, FilePath, "No data available for outing {0} record {1}", outingNumber, outingRecord.ChunkId);
            }
        }

        // Outing Records are not guranteed to be in any order, nor consecutive, in their space in the file
        // This is because of the way we read this file, because we select one from multiple candidates
        // So, we need to read them all before attempting to operate on them
        private List<OutingRecordChunk> GetOutingRecords(LoggerInfo logger, ByteStreamReader reader, CancellationToken cancellationToken)
        {
            List<OutingRecordChunk> outing_records = new List<OutingRecordChunk>();
            for (uint i = 0; i < logger.OutingRecordChunkCount && !cancellationToken.IsCancellationRequested; ++i)
            {
                OutingRecordChunk outing_record_chunk = new OutingRecordChunk(HeaderChunk.ChunkSize, i + logger.FirstOutingChunkIndex, HeaderChunk.InitCode, reader);
                if (outing_record_chunk.IsChecksumValid && outing_record_chunk.InitCode == HeaderChunk.InitCode && outing_record_chunk.ChunkId % logger.OutingRecordChunkCount == i)
                {
                    Log.Add(Severity.Verbose, FilePath, "Outing {0} record {1} is valid", outing_record_chunk.OutingInfo.OutingNumber, outing_record_chunk.ChunkId);
                    outing_records.Add(outing_record_chunk);
                }
            }
            Log.Add(Severity.Verbose, FilePath, "Found {0} outing records", outing_records.Count);
            return outing_records;
        }

        private TimeSpan GetOutingDuration(UInt32 outingNumber, UInt64 firstDataChunkId, UInt64 lastDataChunkId, UInt32 loggerDataChunkCount, UInt32 firstLoggerDataChunkIndex, ByteStreamReader reader, CancellationToken cancellationToken)
        {
            Log.Add(Severity.Verbose, FilePath, "Calculating outing {0} duration", outingNumber);

            TimeSpan duration = TimeSpan.Zero;

            OutingDataChunk firstDataChunk = FindFirstValidDataChunk(ref firstDataChunkId, lastDataChunkId, loggerDataChunkCount, firstLoggerDataChunkIndex, reader, cancellationToken);
            if (firstDataChunk != null)
            {
                OutingDataChunk lastDataChunk = FindLastValidDataChunk(firstDataChunkId, lastDataChunkId, loggerDataChunkCount, firstLoggerDataChunkIndex, reader, cancellationToken);
                if (lastDataChunk != null)
                {
                    if (firstDataChunk.ChunkIndex == lastDataChunk.ChunkIndex)
                    {
                        duration = TimeSpan.FromSeconds(firstDataChunk.ChannelDataBlockPartsCount);
                        Log.Add(Severity.Debug, FilePath, "Estimated outing {0} duration: {1}", outingNumber, duration);
                    }
                    else
                    {
                        duration = TimeSpan.FromSeconds(lastDataChunk.TimeRecorded - firstDataChunk.TimeRecorded + 1);
                        Log.Add(Severity.Debug, FilePath, "Outing {0} duration: {1}", outingNumber, duration);
                    }
                }
                else
                {
                    Log.Add(Severity.Error, FilePath, "Failed to locate last data chunk for outing {0}", outingNumber);
                }
            }
            else
            {
                Log.Add(Severity.Error, FilePath, "Failed to locate valid data chunk for outing {0}", outingNumber);
            }

            return duration;
        }

        private OutingDataChunk FindFirstValidDataChunk(ref ulong firstDataChunkId, ulong lastDataChunkId, uint loggerDataChunkCount, uint firstLoggerDataChunkIndex, ByteStreamReader reader, CancellationToken cancellationToken)
        {
            OutingDataChunk data_chunk;
            do
            {
                uint data_chunk_index = firstLoggerDataChunkIndex + (uint)(firstDataChunkId % loggerDataChunkCount);
                data_chunk = new OutingDataChunk(HeaderChunk.ChunkSize, data_chunk_index, HeaderChunk.InitCode, reader);
                if (!data_chunk.IsChecksumValid || data_chunk.InitCode != HeaderChunk.InitCode)
                {
                    // The outing record may incorrectly identify the chunk that starts the outing
                    data_chunk = null;
                    firstDataChunkId++;
                    if (firstDataChunkId >= lastDataChunkId)
                    {
                        break;
                    }
                }
            }
            while (data_chunk == null && !cancellationToken.IsCancellationRequested);
            return data_chunk;
        }

        private OutingDataChunk FindLastValidDataChunk(ulong firstDataChunkId, ulong lastDataChunkId, uint loggerDataChunkCount, uint firstLoggerDataChunkIndex, ByteStreamReader reader, CancellationToken cancellationToken)
        {
            OutingDataChunk data_chunk;
            do
            {
                uint data_chunk_index = firstLoggerDataChunkIndex + (uint)(lastDataChunkId % loggerDataChunkCount);
                data_chunk = new OutingDataChunk(HeaderChunk.ChunkSize, data_chunk_index, HeaderChunk.InitCode, reader);
                if (!data_chunk.IsChecksumValid || data_chunk.InitCode != HeaderChunk.InitCode || data_chunk.DataBlockPartsCount == 0)
                {
                    // The outing record may incorrectly identify the chunk that ends the outing
                    data_chunk = null;
                    if (lastDataChunkId == 0)
                    {
                        break;
                    }
                    lastDataChunkId--;
                    if (firstDataChunkId >= lastDataChunkId)
                    {
                        break;
                    }
                }
            }
            while (data_chunk == null && !cancellationToken.IsCancellationRequested);
            return data_chunk;
        }

        private void ReadSetupRecordChunks(ByteStreamReader reader, IOffloadSettings offloadSettings, CancellationToken cancellationToken)
        {
            Log.Add(Severity.Debug, FilePath, "Searching for setup data");
            UInt64 first_setup_data_chunk_id, last_setup_data_chunk_id;
            Chunk.GetChunkIdRange(HeaderChunk.ChunkSize, HeaderChunk.InitCode, reader, HeaderChunk.SetupDataLayout.FirstSetupDataChunkIndex, HeaderChunk.SetupDataLayout.LastChunkIndex, out first_setup_data_chunk_id, out last_setup_data_chunk_id);
            List<SetupRecordChunk> setup_record_chunk_candidates = new List<SetupRecordChunk>();
            for (uint i = 0; i < HeaderChunk.SetupDataLayout.SetupRecordChunkCount; ++i)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                SetupRecordChunk setup_record_chunk = new SetupRecordChunk(HeaderChunk.ChunkSize, i + HeaderChunk.SetupDataLayout.FirstSetupRecordChunkIndex, HeaderChunk.InitCode, reader);
                if (setup_record_chunk.IsChecksumValid && setup_record_chunk.InitCode == HeaderChunk.InitCode && setup_record_chunk.ChunkId % HeaderChunk.SetupDataLayout.SetupRecordChunkCount == i)
                {
                    Log.Add(Severity.Verbose, FilePath, "Found record for setup {0}", setup_record_chunk.SetupId.ToString("B"));
                    setup_record_chunk_candidates.Add(setup_record_chunk);
                }
            }
            SetupRecordChunk prev_setup_record_chunk = null;
            foreach (SetupRecordChunk setup_record_chunk in setup_record_chunk_candidates.OrderBy(s => s.ChunkId))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (prev_setup_record_chunk != null)
                {
                    ulong first_data_chunk_id = prev_setup_record_chunk.FirstSetupDataChunkId;
                    ulong last_data_chunk_id = setup_record_chunk.FirstSetupDataChunkId - 1;
                    if (first_data_chunk_id >= first_setup_data_chunk_id && last_data_chunk_id < last_setup_data_chunk_id)
                    {
                        ReadSetupDataChunks(reader, prev_setup_record_chunk, last_data_chunk_id, offloadSettings, cancellationToken);
                    }
                    else
                    {
                        Log.Add(Severity.Debug, FilePath, "No setup files available for setup {0}", prev_setup_record_chunk.SetupId.ToString("B"));
                    }
                }
                prev_setup_record_chunk = setup_record_chunk;
            }
            if (!cancellationToken.IsCancellationRequested && prev_setup_record_chunk != null)
            {
                if (prev_setup_record_chunk.FirstSetupDataChunkId >= first_setup_data_chunk_id && prev_setup_record_chunk.FirstSetupDataChunkId <= last_setup_data_chunk_id)
                {
                    ReadSetupDataChunks(reader, prev_setup_record_chunk, last_setup_data_chunk_id, offloadSettings, cancellationToken);
                }
                else
                {
                    Log.Add(Severity.Debug, FilePath, "No setup files available for setup {0}", prev_setup_record_chunk.SetupId.ToString("B"));
                }
            }
        }

        private void ReadSetupDataChunks(ByteStreamReader reader, SetupRecordChunk setupRecord, ulong lastSetupDataChunkId, IOffloadSettings offloadSettings, CancellationToken cancellationToken)
        {
            Log.Add(Severity.Debug, FilePath, "Obtaining file data for setup: {0}", setupRecord.SetupId.ToString("B"));
            string file_name = null;
            Stream file_stream = null;
            ByteStreamWriter file_stream_writer = null;
            UInt32 last_file_index = 0;
            UInt32 last_file_size = 0;
            for (ulong id = setupRecord.FirstSetupDataChunkId; id <= lastSetupDataChunkId; ++id)
            {
                uint data_chunk_index = (uint)(HeaderChunk.SetupDataLayout.FirstSetupDataChunkIndex + (id % HeaderChunk.SetupDataLayout.SetupDataChunkCount));
                SetupDataChunk setup_data_chunk = new SetupDataChunk(HeaderChunk.ChunkSize, data_chunk_index, HeaderChunk.InitCode, reader);
                if (cancellationToken.IsCancellationRequested || !setup_data_chunk.IsChecksumValid || setup_data_chunk.InitCode != HeaderChunk.InitCode || setup_data_chunk.ChunkId != id)
                {
                    break;
                }
                if (file_stream != null)
                {
                    if (last_file_index != setup_data_chunk.FileIndex || last_file_size != setup_data_chunk.TotalFileSize || file_stream.Position != setup_data_chunk.PartOffset || (setup_data_chunk.PartOffset + setup_data_chunk.PartSize) > last_file_size)
                    {
                        Log.Add(Severity.Warning, FilePath, "Missing data");
                        file_stream_writer = null;
                        file_stream.Dispose();
                        file_stream = null;
                    }
                }
                if (file_stream == null)
                {
                    last_file_index = setup_data_chunk.FileIndex;
                    if (last_file_index < HeaderChunk.SetupFileCount)
                    {
                        file_name = Path.GetFileName(HeaderChunk.SetupFiles.ElementAt((int)setup_data_chunk.FileIndex).FilePath);
                        if (setup_data_chunk.PartOffset == 0)
                        {
                            last_file_size = setup_data_chunk.TotalFileSize;
                            if (last_file_size > 0)
                            {
                                if (DataSetStoreOperations.PCPrivateDataSetName.Equals(file_name, StringComparison.OrdinalIgnoreCase) && offloadSettings.IsPCPrivateDataSetCached(setupRecord.SetupId))
                                {
                                    Log.Add(Severity.Debug, FilePath, "Already have PC private data for setup {0:B}", setupRecord.SetupId);
                                    id += (setup_data_chunk.TotalFileSize / setup_data_chunk.ChunkSize);
                                }
                                else
                                {
                                    file_stream = new MemoryStream((int)last_file_size);
                                    file_stream_writer = new ByteStreamWriter(file_stream, self_managed: true);
                                }
                            }
                            else
                            {
                                Log.Add(Severity.Warning, FilePath, "Zero length file stored for {0}", file_name);
                            }
                        }
                        else
                        {
                            Log.Add(Severity.Warning, FilePath, "Missing data at the start of {0}", file_name);
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Warning, FilePath, "Setup data references invalid file index: {0}", setup_data_chunk.FileIndex);
                    }
                }
                if (file_stream_writer != null)
                {
                    file_stream_writer.WriteRawBytes(setup_data_chunk.PartData);
                    if (file_stream.Position == last_file_size)
                    {
                        StoreSetupFile(file_name, file_stream, setupRecord.SetupId, offloadSettings);
                        file_stream_writer = null;
                        file_stream.Dispose();
                        file_stream = null;
                    }
                }
            }
            if (file_stream != null)
            {
                Log.Add(Severity.Warning, FilePath, "Missing data for {0}", file_name);
                file_stream_writer = null;
                file_stream.Dispose();
                file_stream = null;
            }
        }

        private void StoreSetupFile(string fileName, Stream stream, Guid setupId, IOffloadSettings offloadSettings)
        {
            Log.Add(Severity.Debug, FilePath, "Obtained setup file {0}", fileName);
            stream.Position = 0;
            if (DataSetStoreOperations.CapabilitiesDataSetName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    CapabilitiesTokenCache.Instance.Add(stream);
                }
                catch (Exception)
                {
                    Log.Add(Severity.Error, FilePath, "Capabilities data is corrupt for setup file {0}", fileName);
                }
            }
            else if (DataSetStoreOperations.MetadataDataSetName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    MetadataKey metadataKey;
                    offloadSettings.MetadataCache.UpdateFromStream(stream, offloadSettings.ChannelDatabase, out metadataKey);
                    m_setupIdToMetadataKey[setupId] = metadataKey;
                }
                catch (Exception)
                {
                    Log.Add(Severity.Error, FilePath, "Metadata is corrupt for setup file {0}", fileName);
                }
            }
            else if (DataSetStoreOperations.PCPrivateDataSetName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    offloadSettings.CachePCPrivateData(setupId, stream);
                }
                catch (Exception)
                {
                    Log.Add(Severity.Error, FilePath, "PC private data is corrupt for setup file {0}", fileName);
                }
            }
            else
            {
                Log.Add(Severity.Warning, FilePath, "Obtained unknown setup file: {0}", fileName);
            }
        }

        #endregion
    }
}

/*
 * Streams data blocks out of a file through a producer-consumer queue. The constructor starts a
 * background task that reads data chunks in id order, checks each one, builds blocks from their
 * contents and queues the complete blocks, pausing while 100 MiB or more is queued. The consumer
 * takes blocks one at a time with WaitForNextDataBlock, which waits for a block and returns null
 * once reading has stopped and the queue is empty. Three manual-reset events link the two sides,
 * and Dispose waits for the reader to end before releasing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    public sealed class OutingData : IDisposable
    {
        private readonly LoggerInfo m_logger;

        /// <summary>
        /// Runs ReadDataBlocks and is started by the constructor, so reading begins as soon as the
        /// object exists.
        /// </summary>
        private Task m_readDataBlocksTask;
        /// <summary>
        /// Set only in ReadDataBlocks' finally block, so it marks that reading has stopped, whether
        /// the range was finished, cancelled or ended by an exception.
        /// </summary>
        private ManualResetEvent m_haveAllDataEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set when blocks are queued and when reading stops, and reset on each dequeue; the
        /// consumer waits on it only after finding the queue empty.
        /// </summary>
        private ManualResetEvent m_haveMoreDataEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set on each dequeue so that a reader paused by the buffer limit sums the queue again;
        /// reset when new blocks are queued.
        /// </summary>
        private ManualResetEvent m_readDataEvent = new ManualResetEvent(false);
        private Queue<DataBlock> m_dataBlocks = new Queue<DataBlock>();
        /// <summary>
        /// Guards the queue and keeps the event changes made alongside it in step with the queue's
        /// contents.
        /// </summary>
        private object m_dataBlocksLock = "DataBlocksLock";

        /// <summary>
        /// Queued DataSize total at or above which reading pauses: 100 × 1024 × 1024 = 104,857,600.
        /// </summary>
        private const int s_maximumBufferedData = 100 * 1024 * 1024;

        internal OutingData(string filePath,
                            OutingRecordChunk outing,
                            UInt64 firstDataChunkId,
                            UInt64 lastDataChunkId,
                            LoggerInfo logger,
                            Action<int> progress,
                            CancellationTokenSource cancellationSource)
        {
            m_logger = logger;
            m_readDataBlocksTask = Task.Run(() =>
                                            {
                                                ReadDataBlocks(filePath, outing, firstDataChunkId, lastDataChunkId, progress, cancellationSource);
                                            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_haveAllDataEvent != null)
                {
                    // This blocks until the background read ends, which needs the whole range to
                    // be read or cancellation. The read still sets the events after it wakes the
                    // consumer, so they are disposed only once it has ended.
                    m_readDataBlocksTask.GetAwaiter().GetResult();
                    m_haveAllDataEvent.Dispose();
                    m_haveAllDataEvent = null;
                }

                if (m_haveMoreDataEvent != null)
                {
                    m_haveMoreDataEvent.Dispose();
                    m_haveMoreDataEvent = null;
                }

                if (m_readDataEvent != null)
                {
                    m_readDataEvent.Dispose();
                    m_readDataEvent = null;
                }

                if (m_readDataBlocksTask != null)
                {
                    m_readDataBlocksTask.Wait();
                    m_readDataBlocksTask.Dispose();
                    m_readDataBlocksTask = null;
                }
            }
        }

        public DataBlock WaitForNextDataBlock()
        {
            DataBlock result = GetNextDataBlock();

            if (result == null)
            {
                // Once all data is read, an empty queue means the session has ended and null is
                // returned. The queue is looked at again after the check, as the last blocks may
                // have been queued between the first look and the end of reading.
                if (!m_haveAllDataEvent.WaitOne(TimeSpan.Zero))
                {
                    // Both a newly queued block and the end of reading set this event, so the wait
                    // cannot outlast the reader.
                    m_haveMoreDataEvent.WaitOne();
                }

                result = GetNextDataBlock();
            }

            return result;
        }

        private DataBlock GetNextDataBlock()
        {
            DataBlock result = null;

            lock (m_dataBlocksLock)
            {
                if (m_dataBlocks.Any())
                {
                    result = m_dataBlocks.Dequeue();
                    // Reset after every dequeue, even if blocks remain, which is harmless because
                    // the consumer waits on it only when the queue is empty.
                    m_haveMoreDataEvent.Reset();

                    // Wakes AddDataBlocks so it sums the queue again after the consumer has taken
                    // a block.
                    m_readDataEvent.Set();
                }
            }

            return result;
        }

        private void AddDataBlocks(IEnumerable<DataBlock> blocks, CancellationTokenSource cancellationSource)
        {
            Int32 bufferSize = 0;

            lock (m_dataBlocksLock)
            {
                foreach (var block in blocks)
                {
                    m_dataBlocks.Enqueue(block);
                }

                m_haveMoreDataEvent.Set();
                m_readDataEvent.Reset();

                // The total covers every queued block, including ones from earlier calls that are
                // not yet taken.
                bufferSize = m_dataBlocks.Sum(db => db.DataSize);
            }

            // Don't read any more data until our queue of data is less than the buffer size.
            while (!cancellationSource.IsCancellationRequested && bufferSize >= s_maximumBufferedData)
            {
                // There is no timeout, so only cancellation or a dequeue ends this wait.
                WaitHandle.WaitAny(new WaitHandle[] { cancellationSource.Token.WaitHandle, m_readDataEvent });

                lock (m_dataBlocksLock)
                {
                    // Reset before summing again so that only a dequeue after this point wakes the
                    // next wait.
                    m_readDataEvent.Reset();
                    bufferSize = m_dataBlocks.Sum(db => db.DataSize);
                }
            }
        }

        private void ReadDataBlocks(string filePath,
                                    OutingRecordChunk outing,
                                    UInt64 firstDataChunkId,
                                    UInt64 lastDataChunkId,
                                    Action<int> progress,
                                    CancellationTokenSource cancellationSource)
        {
            try
            {
                if (!String.IsNullOrEmpty(filePath))
                {
                    // FileShare.ReadWrite lets the file be read while other handles still have it
                    // open for writing.
                    using (var fileHandle = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var reader = new ByteStreamReader(fileHandle, true);

                        Boolean cancellationPending = false;

                        var chunkId = firstDataChunkId;
                        var totalChunkCount = lastDataChunkId - firstDataChunkId + 1;
                        var dataBlock = new DataBlock();
                        var dataBlocks = new List<DataBlock>();

                        do
                        {
                            // Cancellation is seen at the top of an iteration, so the chunk in
                            // hand is still read before the loop ends.
                            cancellationPending = cancellationSource.IsCancellationRequested;

                            if (chunkId <= lastDataChunkId)
                            {
                                // Chunk ids wrap around the logger's chunk area; with
                                // FirstDataChunkIndex 10 and DataChunkCount 1000, chunk 2505 is
                                // read from index 10 + 505 = 515.
                                var dataChunkId = (UInt32)(m_logger.FirstDataChunkIndex + chunkId % m_logger.DataChunkCount);

                                var dataChunk = new OutingDataChunk(outing.ChunkSize, dataChunkId, outing.InitCode, reader);

                                // A chunk is used only if its checksum holds, it belongs to this
                                // outing's InitCode and its stored id equals the expected one.
                                if (dataChunk.IsChecksumValid && dataChunk.InitCode == outing.InitCode && dataChunk.ChunkId == chunkId)
                                {
                                    System.Int32 lastDataById = 0;

                                    // Each true return ends the current block; complete blocks are
                                    // kept and others dropped.
                                    while (dataChunk.AddDataToBlock(dataBlock, ref lastDataById))
                                    {
                                        if (dataBlock.IsComplete)
                                        {
                                            dataBlocks.Add(dataBlock);
                                        }

                                        dataBlock = new DataBlock();
                                    }

                                    // A block left incomplete but not missing data is carried into
                                    // the next chunk, since blocks may span chunks.
                                    if (dataBlock.IsComplete)
                                    {
                                        dataBlocks.Add(dataBlock);
                                        dataBlock = new DataBlock();
                                    }
                                    else if (dataBlock.IsMissingData)
                                    {
                                        dataBlock = new DataBlock();
                                    }

                                    // Blocks are handed over once per chunk, so the buffer limit
                                    // is checked only at chunk boundaries.
                                    if (dataBlocks.Any())
                                    {
                                        AddDataBlocks(dataBlocks, cancellationSource);
                                        dataBlocks.Clear();
                                    }
                                }
                                else
                                {
                                    // A rejected chunk breaks continuity, so any block carried
                                    // over from the previous chunk is dropped.
                                    dataBlock = new DataBlock();
                                }

                                chunkId++;
                            }
                            else
                            {
                                // Passing lastDataChunkId ends the loop after one more progress
                                // report.
                                cancellationPending = true;
                            }

                            // With chunks 100 to 199, total is 100; after chunk 149 is read,
                            // chunkId is 150 and progress is 50, and the final report is 100.
                            progress((Int32)(((chunkId - firstDataChunkId) * 100) / totalChunkCount));
                        }
                        while (!cancellationPending);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including an empty path, so a waiting consumer wakes, finds
                // the queue empty and gets null.
                m_haveAllDataEvent.Set();
                m_haveMoreDataEvent.Set();
            }
        }
    }
}

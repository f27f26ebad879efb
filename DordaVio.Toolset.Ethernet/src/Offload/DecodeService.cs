using System;
using System.Collections.Generic;
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Decodes offloaded outings into data files, one at a time, on a queue of its own shared by
    /// all the devices of an <see cref="EthernetService"/>, so that offloading the next outing
    /// need not wait for decoding.
    /// </summary>
    public sealed class DecodeService : IDisposable
    {
        private DecodeJobQueue m_queue = new DecodeJobQueue("Decode Job Queue");

        /// <summary>
        /// Creates the job that decodes the outing of <paramref name="offloadJob"/> (with the
        /// secondary outings synchronized with it) into <paramref name="filePath"/>, and queues it.
        /// </summary>
        internal DecodeOutingJob CreateDecodeJob(
            OffloadOutingJob offloadJob,
            Outing primaryOuting,
            Dictionary<Outing, TimeSyncEntryCollection> secondaryOutings,
            DateTime startTime,
            DateTime endTime,
            string filePath)
        {
            if (m_queue == null)
            {
                throw new ObjectDisposedException(nameof(DecodeService));
            }

            var job = new DecodeOutingJob(offloadJob, primaryOuting, secondaryOutings, startTime, endTime, filePath);
            m_queue.AddJob(job);
            return job;
        }

        /// <summary>
        /// Stops decoding; the jobs still queued are canceled.
        /// </summary>
        public void Dispose()
        {
            if (m_queue != null)
            {
                m_queue.Dispose();
                m_queue = null;
            }
        }
    }
}

/*
 * Lets a file's name, logger number and last-file flag be read at once while its bytes arrive
 * later from another thread. SetData stores the bytes and signals a manual-reset event.
 * WaitForData blocks on that event, releases one count on the semaphore passed to the constructor,
 * then hands back the bytes and drops its own reference. The class never waits on the semaphore;
 * it only releases it, once per WaitForData call.
 */
using System;
using System.Threading;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Facilitates asyncronous offload by making the file name available separately from the data. The data can then be passed asyncronously.
    /// </summary>
    internal sealed class AsyncronouslyOffloadedFile : IDisposable
    {
        /// <summary>
        /// Manual-reset, so it stays signaled after SetData: a second WaitForData returns at once,
        /// releases the semaphore again and returns null because m_data was already cleared.
        /// </summary>
        private readonly ManualResetEvent m_dataIsSet  = new ManualResetEvent(false);
        private readonly Semaphore        m_offloadRestrictor;
        private byte[] m_data;

        public AsyncronouslyOffloadedFile(string filename, int loggerNumber, bool isLastFileForLogger, Semaphore offloadRestrictor)
        {
            // An empty name is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename");
            }

            if (offloadRestrictor == null)
            {
                throw new ArgumentNullException("offloadRestrictor");
            }

            Filename = filename;
            LoggerNumber = loggerNumber;
            IsLastFileForLogger = isLastFileForLogger;
            m_offloadRestrictor = offloadRestrictor;
        }
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the event is disposed here; the semaphore came from the caller and is left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_dataIsSet.Dispose();
            }
        }
        #endregion

        #region Properties
        public string Filename            { get; private set; }
        public int    LoggerNumber        { get; private set; }
        public bool   IsLastFileForLogger { get; private set; }
        #endregion

        #region Functions
        public byte[] WaitForData()
        {
            m_dataIsSet.WaitOne();
            m_offloadRestrictor.Release();
            byte[] result = m_data;
            // Clearing the field means this object no longer keeps the array alive once the data
            // has been handed over.
            m_data = null;
            return result;
        }

        public void SetData(byte[] data)
        {
            m_data = data;
            m_dataIsSet.Set();
        }
        #endregion
    }
}

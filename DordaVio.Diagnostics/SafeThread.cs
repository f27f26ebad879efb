using System;
using System.Threading;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// A thread whose unhandled exception does not end the process: it is logged and reported
    /// through <see cref="ThreadException"/> (which the shell hooks to handle known issues).
    /// </summary>
    public sealed class SafeThread
    {
        private const string s_source = "SafeThread";

        private readonly ThreadStart m_start;
        private readonly Thread m_thread;

        /// <summary>
        /// Raised on the failing thread when the code of a <see cref="SafeThread"/> throws.
        /// </summary>
        public static event ThreadExceptionEventHandler ThreadException;

        public SafeThread(ThreadStart start, string name)
        {
            m_start = start ?? throw new ArgumentNullException(nameof(start));
            m_thread = new Thread(Run) { Name = name, IsBackground = true };
        }

        public void Start()
        {
            m_thread.Start();
        }

        private void Run()
        {
            try
            {
                m_start();
            }
            catch (Exception ex)
            {
                Log.Add(m_thread.Name ?? s_source, ex);
                ThreadException?.Invoke(this, new ThreadExceptionEventArgs(ex));
            }
        }
    }
}

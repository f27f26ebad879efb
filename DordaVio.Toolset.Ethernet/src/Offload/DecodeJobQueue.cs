/*
 * A job queue that starts itself on construction and whose Wait ends a job with
 * JobCanceledException when the kill event or the job's own cancellation handle is signaled.
 */
using System.Threading;

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class DecodeJobQueue : JobQueue
    {
        private const string s_dieEventString = "The program is trying to quit while executing a decode operation.";

        public DecodeJobQueue(string name)
            : base(name)
        {
            Start();
        }

        protected override void Wait(WaitHandle currentHandle, TcpOffloadJob currentJob)
        {
            var handles = currentJob != null
                ? new [] { KillThreadEvent, currentHandle, currentJob.CanceledHandle }
                : new [] { KillThreadEvent, currentHandle };

            // WaitAny returns the lowest signaled index, so a kill (0) takes precedence; index 1
            // falls to default and returns normally.
            switch (WaitHandle.WaitAny(handles))
            {
                default:
                    break;

                case 0:
                    throw new JobCanceledException(s_dieEventString);

                case 2:
                    throw new JobCanceledException();
            }
        }
    }
}

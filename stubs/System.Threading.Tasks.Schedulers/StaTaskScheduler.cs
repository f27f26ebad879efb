// A stand-in for StaTaskScheduler of the ParallelExtensionsExtras library (not served by any registry):
// a task scheduler that runs its tasks on a fixed number of threads in the single-threaded apartment.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// Runs tasks on its own STA threads, in the order they were queued when there is one thread.
    /// </summary>
    public sealed class StaTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> m_tasks = new BlockingCollection<Task>();
        private readonly List<Thread> m_threads;

        public StaTaskScheduler(int numberOfThreads)
        {
            if (numberOfThreads < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfThreads));
            }

            m_threads = Enumerable.Range(0, numberOfThreads).Select(i =>
            {
                var thread = new Thread(() =>
                {
                    foreach (Task task in m_tasks.GetConsumingEnumerable())
                    {
                        TryExecuteTask(task);
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                return thread;
            }).ToList();

            m_threads.ForEach(t => t.Start());
        }

        public override int MaximumConcurrencyLevel => m_threads.Count;

        protected override void QueueTask(Task task)
        {
            m_tasks.Add(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return m_tasks.ToArray();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && TryExecuteTask(task);
        }

        /// <summary>
        /// Lets the queued tasks finish, then ends the threads.
        /// </summary>
        public void Dispose()
        {
            if (m_tasks.IsAddingCompleted)
            {
                return;
            }

            m_tasks.CompleteAdding();
            m_threads.ForEach(t => t.Join());
            m_tasks.Dispose();
        }
    }
}

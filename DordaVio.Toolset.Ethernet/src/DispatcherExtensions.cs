using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Synchronous calls into a dispatcher's thread from the send, offload and decode threads.
    /// </summary>
    internal static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the method on the dispatcher's thread and returns its result once it has run, as
        /// <see cref="Dispatcher.Invoke(Action)"/> and <c>Invoke&lt;TResult&gt;(Func&lt;TResult&gt;)</c> do: at
        /// <see cref="DispatcherPriority.Send"/>, at once when called on that thread, and an exception
        /// of the method, or a <see cref="TaskCanceledException"/> for a call the dispatcher aborts, is
        /// thrown to the caller. From another thread the call is posted and its
        /// completion awaited: Mono's WindowsBase has neither of those overloads and never returns
        /// from a cross-thread Invoke (nor has it DispatcherOperation.Wait or the timed Invoke).
        /// </summary>
        public static object InvokeAndWait(this Dispatcher dispatcher, Delegate method)
        {
            if (dispatcher.CheckAccess())
            {
                return Run(method);
            }

            object result = null;
            Exception failure = null;
            using (var completed = new ManualResetEventSlim())
            {
                DispatcherOperation operation = dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    try
                    {
                        result = Run(method);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    finally
                    {
                        completed.Set();
                    }
                }));
                // A call the dispatcher aborts (it has shut down) never runs: Invoke throws then.
                operation.Aborted += (sender, e) => completed.Set();
                if (operation.Status != DispatcherOperationStatus.Aborted)
                {
                    completed.Wait();
                }
                if (operation.Status == DispatcherOperationStatus.Aborted)
                {
                    throw new TaskCanceledException();
                }
            }

            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return result;
        }

        private static object Run(Delegate method)
        {
            try
            {
                return method.DynamicInvoke();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

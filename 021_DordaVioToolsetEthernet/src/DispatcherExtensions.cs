using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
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
        /// of the method is thrown to the caller. From another thread the call is posted and its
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
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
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
                completed.Wait();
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

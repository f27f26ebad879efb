using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.Toolset.Ethernet.Tests
{
    // The shell's, the communication and the code loader tests compile this file too (their PumpUntil is this one).
    internal sealed partial class Shell
    {
        /// <summary>
        /// Runs the dispatcher of the calling thread (where the service lives) until the condition
        /// holds, or the time is up.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(10);
            }
            return true;
        }
    }
}

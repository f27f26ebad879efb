/*
 * Runs an I/O delegate until it completes without an IOException, sleeping between tries, and
 * returns the delegate's own bool result. The short overload uses 15 attempts spaced 200 ms apart.
 */
namespace Qualefen.Chp.Communication
{
    using System;
    using System.IO;
    using System.Threading;
    using DordaVio;

    internal static class IOOperation
    {
        #region Members
        
        private const int s_defaultAttempts = 15;
        private const int s_defaultRetryDelayInMilliseconds = 200;

        public static bool PerformWithRetries(Func<bool> ioOperation)
        {
            return IOOperation.PerformWithRetries(ioOperation, s_defaultAttempts, s_defaultRetryDelayInMilliseconds);
        }

        public static bool PerformWithRetries(Func<bool> ioOperation, int attempts, int retryDelayInMilliseconds)
        {
            if (ioOperation == null)
                throw new ArgumentNullException("ioOperation");

            if (attempts <= 1)
                throw new ArgumentOutOfRangeException("attempts", "This method should not be used for a single attempt.");

            if (retryDelayInMilliseconds < 0)
                throw new ArgumentOutOfRangeException("retryDelayInMilliseconds", "The delay between attempts must be positive.");

            bool result = false;
            while (true)
            {
                try
                {
                    result = ioOperation();
                    break;
                }
                catch (IOException)
                {
                    // Each IOException uses up one attempt, and when the count reaches zero the
                    // last exception is rethrown with its stack trace kept. With the defaults, 15
                    // failures give 14 sleeps, about 2.8 seconds of waiting. Other exception types
                    // escape on the first try.
                    attempts--;
                    if (attempts == 0)
                        throw;

                    Thread.Sleep(retryDelayInMilliseconds);
                    continue;
                }
            }

            return result;
        }
        #endregion
    }
}

namespace DordaVio
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Runs a file-system operation, trying it again for a while when it fails with an
    /// <see cref="IOException"/> (a file briefly held open by another process, for example).
    /// </summary>
    public static class IOOperation
    {
        private const int s_defaultAttempts = 15;
        private const int s_defaultRetryDelayInMilliseconds = 200;

        public static bool PerformWithRetries(Func<bool> ioOperation)
        {
            return PerformWithRetries(ioOperation, s_defaultAttempts, s_defaultRetryDelayInMilliseconds);
        }

        public static bool PerformWithRetries(Func<bool> ioOperation, int attempts, int retryDelayInMilliseconds)
        {
            if (ioOperation == null)
                throw new ArgumentNullException("ioOperation");

            // attempts counts total tries including the first; one or fewer is rejected, so at
            // least one retry follows.
            if (attempts <= 1)
                throw new ArgumentOutOfRangeException("attempts", "This method should not be used for a single attempt.");

            if (retryDelayInMilliseconds < 0)
                throw new ArgumentOutOfRangeException("retryDelayInMilliseconds", "The delay between attempts must be positive.");

            // Only IOException causes a retry; any other exception propagates at once, and a false
            // result returns without retrying.
            while (true)
            {
                try
                {
                    return ioOperation();
                }
                catch (IOException)
                {
                    attempts--;
                    if (attempts == 0)
                        throw;

                    Thread.Sleep(retryDelayInMilliseconds);
                }
            }
        }
    }
}

namespace DordaVio.Toolset.NetworkConfiguration
{
    /// <summary>
    /// The static public class that defines some constants that are used for communication through a named pipe.
    /// </summary>
    public static class PipeParameters
    {
        /// <summary>
        /// The timeout in ms that both the named pipe host and client wait for when reading or writing to the stream.
        /// </summary>
        public const int PipeReadWriteTimeoutMS = 60000;

        /// <summary>
        /// Indicates the poll interval when performing a non-blocking read.
        /// </summary>
        public const int PipePollIntervalMS = 50;

        /// <summary>
        /// String token that tells wthe client side of the named pipe 
        /// system that the Network Configuration process has finished with it.
        /// </summary>
        public const string FinishedWithPipeToken = "Finished with the pipe!";

        /// <summary>
        /// The size in bytes of the pipe buffer
        /// </summary>
        public const int PipeBufferSizeBytes = 2048;
    }
}

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// Implements a strategy pattern for handling the data received from a TCP data
    /// stream.
    /// </summary>
    public interface ITcpConnectionHandler
    {
        /// <summary>
        /// Handles resolving the incoming bytes into complete data sets.
        /// </summary>
        /// <param name="buffer">The array containing the data just read.</param>
        /// <param name="bytesRead">The number of bytes actually read.</param>
        /// <param name="bufferSize">The size of the receive buffer.</param>
        /// <returns>
        /// True if the application should continue receiving; otherwise false.
        /// </returns>
        bool OnReadData(byte[] buffer, int bytesRead, int bufferSize);

        /// <summary>
        /// Returns the data assembled by OnReadData. A single read may fill less than bufferSize,
        /// so one buffer is not assumed to be a complete data set.
        /// </summary>
        byte[] GetData();
    }
}

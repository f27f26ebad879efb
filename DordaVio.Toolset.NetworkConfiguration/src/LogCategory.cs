namespace DordaVio.Toolset.NetworkConfiguration
{
    /// <summary>
    /// Define the category of messages written to the Network Configuration process log
    /// </summary>
    internal enum LogCategory
    {
        /// <summary>
        /// The category for data that is added to the netsh command line interpreter stdin stream.
        /// </summary>
        NetshInputStream,

        /// <summary>
        /// The category for data that is read from the netsh command line interpreter stdout (and stderr) stream.
        /// </summary>
        NetshOutputStream,

        /// <summary>
        /// The category for data that is added to the Network Configuration process log by the application itself.
        /// </summary>
        Information,
    }
}

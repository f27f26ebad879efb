namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a client to the watch service
    /// </summary>
    public interface IWatchClient
    {
        /// <summary>
        /// Gets the name of the channel to watch
        /// </summary>
        string ChannelName { get; }

        /// <summary>
        /// Called to update the value of a watched channel
        /// </summary>
        /// <param name="value">Current value of the channel</param>
        void UpdateValue(double value);
    }
}

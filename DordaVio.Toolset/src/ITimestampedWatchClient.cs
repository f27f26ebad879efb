using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a client to the watch service
    /// </summary>
    public interface ITimestampedWatchClient : IWatchClient
    {
        /// <summary>
        /// Called to update the value of a watched channel
        /// </summary>
        /// <param name="value">Current value of the channel</param>
        void UpdateValue(DateTime time, double value);
    }
}

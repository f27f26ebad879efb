using System;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a watch entry.
    /// </summary>
    [Serializable]
    public class LegacyWatchEntryConfig
    {
        /// <summary>
        /// Gets or sets the channel that the entry displays.
        /// </summary>
        /// 
        /// <value>The name of the channel that is displayed in the entry.</value>
        public string ChannelName { get; set; }
    }
}

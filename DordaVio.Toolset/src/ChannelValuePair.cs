using System;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset {
    /// <summary>
    /// A channel name together with a value to assign to it.
    /// </summary>
    [Serializable]
    public class ChannelValuePair {
        /// <summary>
        /// Initializes a new instance of the ChannelValuePair class.
        /// </summary>
        public ChannelValuePair() { }

        /// <summary>
        /// Initializes a new instance of the ChannelValuePair class with the specified name and value.
        /// </summary>
        /// <param name="name">The name of the channel.</param>
        /// <param name="value">The value to assign to the channel.</param>
        public ChannelValuePair(string name, double value) {
            // Both values are stored without checks, so Name may be null and Value may be NaN or
            // infinite.
            Value = value;
            Name = name;
        }

        /// <summary>
        /// Gets or sets the name of the channel.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value to assign to the channel.
        /// </summary>
        public double Value { get; set; }
    }
}

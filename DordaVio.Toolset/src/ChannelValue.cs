using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Structure used to communicate internal (usually debugging) channel values.
    /// </summary>
    [Serializable]
    public class ChannelValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelValue"/> class.
        /// </summary>
        public ChannelValue()
        {
        }

        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the value for the property during the sample event..
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double Value { get; internal set; }

        /// <summary>
        /// Gets the sample capture time.
        /// </summary>
        /// <value>
        /// The time.
        /// </value>
        public DateTime Time { get; internal set; }
    }
}

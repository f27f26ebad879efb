namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents event data
    /// </summary>
    internal sealed class EventData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventData"/> class.
        /// </summary>
        /// <param name="id">The event ID.</param>
        /// <param name="name">The event name.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="priority">The event priority.</param>
        /// <param name="source">The event source.</param>
        /// <param name="message">The event message.</param>
        /// <param name="information">Any additional event information.</param>
        internal EventData(uint id, string name, long timestamp, int priority, string source, string message, byte[] information)
        {
            // The information array is kept as the same reference and is not copied, so any later
            // change made by the caller shows through here.
            Id = id;
            Name = name;
            Timestamp = timestamp;
            Priority = priority;
            Source = source;
            Message = message;
            Information = information;
        }

        /// <summary>
        /// Gets the event ID.
        /// </summary>
        public uint Id { get; private set; }

        /// <summary>
        /// Gets the event name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the event timestamp.
        /// </summary>
        public long Timestamp { get; private set; }

        /// <summary>
        /// Gets the event priority.
        /// </summary>
        public int Priority { get; private set; }

        /// <summary>
        /// Gets the event source.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets the event message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets any additional event information.
        /// </summary>
        public byte[] Information { get; private set; }
    }
}

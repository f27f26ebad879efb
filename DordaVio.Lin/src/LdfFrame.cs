using System.Collections.Generic;

namespace DordaVio.Lin
{
    /// <summary>
    /// Frame data defined in the LDF file.
    /// </summary>
    public sealed class LdfFrame
    {
        internal LdfFrame(
            string name,
            int id,
            string publishedBy,
            int size)
        {
            // Name and PublishedBy are stored as given; PublishedBy is a node name, not an LdfNode
            // reference.
            Name = name;
            Id = id;
            PublishedBy = publishedBy;
            // The size is in bytes, so a frame of 8 bytes allows signal start bits 0 to 63.
            SizeInBytes = size;
            // Signals maps a signal name to its start bit and starts empty, so a frame without
            // signals has a count of zero, not null.
            Signals = new Dictionary<string, int>();
        }

        /// <summary>The name of the frame.</summary>
        public string Name { get; private set; }

        /// <summary>The ID of the frame (0 to 59).</summary>
        public int Id { get; private set; }

        /// <summary>
        /// The name of the master or slave node which publishes the frame.
        /// </summary>
        public string PublishedBy { get; private set; }

        /// <summary>The size/length of the frame.</summary>
        public int SizeInBytes { get; private set; }

        /// <summary>
        /// A list of signals and the start bits (0 to EightBits*Size - 1) associated with this frame.
        /// </summary>
        public Dictionary<string, int> Signals { get; private set; }
    }
}

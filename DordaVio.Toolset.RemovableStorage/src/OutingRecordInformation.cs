using System;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The outing details that a logger records when it starts an outing.
    /// </summary>
    public sealed class OutingRecordInformation
    {
        /// <summary>
        /// Gets the outing number the logger gave the outing.
        /// </summary>
        public uint OutingNumber { get; internal set; }

        /// <summary>
        /// Gets the time the outing started, in seconds after <see cref="Time.UnixEpoch"/>.
        /// </summary>
        public uint CreationTime { get; internal set; }

        /// <summary>
        /// Gets the identifier of the setup the logger ran.
        /// </summary>
        public Guid SetupGuid { get; internal set; }
    }
}

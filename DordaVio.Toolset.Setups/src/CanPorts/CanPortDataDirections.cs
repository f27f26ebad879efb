using System;

namespace DordaVio.Toolset.Setups.CanPorts
{
    /// <summary>
    /// Represents the data directions of a CAN port.
    /// </summary>
    [Flags]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum CanPortDataDirections
    {
        /// <summary>
        /// Receive.
        /// </summary>
        Receive = 0x1,

        /// <summary>
        /// Transmit.
        /// </summary>
        Transmit = 0x2,

        /// <summary>
        /// Transmit and receive.
        /// </summary>
        TransmitAndReceive = Receive | Transmit
    }
}

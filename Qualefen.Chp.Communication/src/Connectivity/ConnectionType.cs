namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// This selects which Link mailbox a connection targets: the device itself, an integrated
    /// component, or a CAN-attached external device.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// A connection to the device's main Link mailbox
        /// </summary>
        Main,

        /// <summary>
        /// A connection to a Link mailbox of an integrated component of the device
        /// </summary>
        Ancillary,

        /// <summary>
        /// A connection to a Link mailbox on an external CHP device which is connected to the current device
        /// via CAN.
        /// </summary>
        Auxiliary,
    }
}

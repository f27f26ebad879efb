namespace DordaVio.Toolset.Telemetry
{
    using System;

    /// <summary>
    /// Logging Mode.
    /// </summary>
    [Flags()]
    public enum LoggingMode
    {
        /// <summary>
        /// None.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Logging will start and end on a posted event.
        /// </summary>
        OnEvent = 0x01,

        /// <summary>
        /// Logging will start and end at set interval times. Logging events occurring before start or after end are ignored.
        /// </summary>
        FixedInterval = 0x02
    }
}

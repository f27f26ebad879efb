/*
 * Lists the serial data bit widths that can be chosen, with display labels taken from the
 * resources.
 */
namespace DordaVio.Toolset.Telemetry
{
    using DordaVio.Toolset.Telemetry.Properties;

    [EnumResourceManagerForLabelsAttribute(typeof(DordaVio.Toolset.Telemetry.Properties.Resources))]
    public enum SerialPortDataBitCount
    {
        /// <summary>
        /// Stored values are ordinals, not bit counts: Six is 0.
        /// </summary>
        Six = 0,
        Seven = 1,
        Eight = 2,
    }
}

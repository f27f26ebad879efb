/*
 * Converts a stop period duration into the number of stop bits it represents: one or two.
 */
using System;

namespace DordaVio.Toolset.Setups.SerialPorts
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class SerialPortStopPeriodDurationExtensions
    {
        public static Int32 NumberOfBits(this SerialPortStopPeriodDuration stopPeriodDuration)
        {
            switch (stopPeriodDuration)
            {
                case SerialPortStopPeriodDuration.OneStopBit:
                    return 1;
                case SerialPortStopPeriodDuration.TwoStopBits:
                    return 2;
                default:
                    // Any value other than the two named members, such as an out-of-range cast
                    // integer, throws with the parameter name and its numeric value.
                    throw new UnexpectedEnumValueException("stopPeriodDuration", (Int32)stopPeriodDuration, typeof(SerialPortStopPeriodDuration));
            }
        }
    }
}

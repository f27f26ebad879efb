using System;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Represents the event information data type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public enum EventInformationDataType
    {
        /// <summary>
        /// String.
        /// </summary>
        String = 0,

        /// <summary>
        /// Unsigned 8-bit integer.
        /// </summary>
        U8 = 1,

        /// <summary>
        /// Signed 8-bit integer.
        /// </summary>
        S8 = 2,

        /// <summary>
        /// Unsigned 16-bit integer.
        /// </summary>
        U16 = 3,

        /// <summary>
        /// Signed 16-bit integer.
        /// </summary>
        S16 = 4,

        /// <summary>
        /// Unsigned 32-bit integer.
        /// </summary>
        U32 = 5,

        /// <summary>
        /// Signed 32-bit integer.
        /// </summary>
        S32 = 6,

        /// <summary>
        /// Unsigned 64-bit integer.
        /// </summary>
        U64 = 7,

        /// <summary>
        /// Signed 64-bit integer.
        /// </summary>
        S64 = 8,

        /// <summary>
        /// 32-bit IEEE floating-point number.
        /// </summary>
        F32 = 9,

        /// <summary>
        /// 64-bit IEEE floating-point number.
        /// </summary>
        F64 = 10
    }
}

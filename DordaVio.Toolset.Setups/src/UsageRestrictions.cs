using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Describes usage restrictions for the setup.
    /// </summary>
    [Flags]
    public enum UsageRestrictions
    {
        /// <summary>
        /// No restrictions - RRequirement and essential statuses may be changed per-item as appropriate.
        /// </summary>
        None,
        /// <summary>
        /// Required on sytem is always true - the essential status may be changed as appropriate
        /// </summary>
        AlwaysRequiredOnSystem = 0x1,
        /// <summary>
        /// Always essential - this implies that required on setup is true uner all circumstances too: ease should not allow editting.
        /// </summary>
        AlwaysEssential = 0x2
    }
}

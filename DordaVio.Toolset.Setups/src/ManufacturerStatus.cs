using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Describes the state that ease should apply to an item (as opposed to exercising its non-presence)
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupsResources))]
    public enum ManufacturerStatus
    {
        /// <summary>
        /// There is no sate (apply the configurability that is set on ease to this item)
        /// </summary>
        None = 0,

        /// <summary>
        /// Apply recommended status
        /// </summary>
        Recommended = 1,

        /// <summary>
        /// Apply read-only status
        /// </summary>
        ReadOnly = 2,

        /// <summary>
        /// Apply hidden status
        /// </summary>
        Hidden = 3
    }
}

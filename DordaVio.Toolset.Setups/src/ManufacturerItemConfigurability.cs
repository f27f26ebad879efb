namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Ease Manufacturer item configurability
    /// </summary>
    public enum ManufacturerItemConfigurability
    {
        /// <summary>
        /// Use Status
        /// </summary>
        UseStatus = 0,

        /// <summary>
        /// Read-only
        /// </summary>
        ReadOnly = 1,

        /// <summary>
        /// Editable, but visible
        /// </summary>
        Editable = 2
    }
}

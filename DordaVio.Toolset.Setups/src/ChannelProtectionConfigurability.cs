namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Eport Channel protection configurability
    /// </summary>
    public enum ChannelProtectionConfigurability
    {
        /// <summary>
        /// Hidden
        /// </summary>
        Hidden = 0,

        /// <summary>
        /// Read-only
        /// </summary>
        ReadOnly = 1,

        /// <summary>
        /// Editable, but visible
        /// </summary>
        Editable = 2,

        /// <summary>
        /// Editable, but protected against accidental changes.
        /// </summary>
        EditProtection = 3
    }
}

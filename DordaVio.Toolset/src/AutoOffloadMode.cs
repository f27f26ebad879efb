namespace DordaVio.Toolset
{
    /// <summary>
    /// How a device's outings are offloaded when it connects.
    /// </summary>
    public enum AutoOffloadMode
    {
        /// <summary>
        /// The global automatic offload option decides.
        /// </summary>
        Automatic,

        /// <summary>
        /// Outings are always offloaded on connection.
        /// </summary>
        AlwaysEnabled,

        /// <summary>
        /// Outings are never offloaded on connection.
        /// </summary>
        AlwaysDisabled
    }
}

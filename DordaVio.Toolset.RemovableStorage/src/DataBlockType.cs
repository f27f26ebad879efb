namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines the type of data blocks.
    /// </summary>
    public enum DataBlockType
    {
        /// <summary>
        /// Defines channels data blocks.
        /// </summary>
        Channels,

        /// <summary>
        /// Defines events data blocks.
        /// </summary>
        Events
    }
}

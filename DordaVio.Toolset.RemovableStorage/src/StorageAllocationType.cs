namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines a list of possible ECU StorageAllocation Types.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(RemovableStorageResources))]
    public enum StorageAllocationType
    {
        /// <summary>
        /// Defines automatic storage allocation type.
        /// </summary>
        Auto,

        /// <summary>
        /// Defines a fixed storage allocation type.
        /// </summary>
        Fixed,

        /// <summary>
        /// Defines a storage allocation as a percentage of the total value.
        /// </summary>
        Percentage,
    }
}

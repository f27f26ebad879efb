using System;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Provides method for efficient obtaining the device component name from a device's product number.
    /// </summary>
    public interface IFirmwareComponentCache
    {
        /// <summary>
        /// Returns the device component's name from the specified product number.
        /// </summary>
        /// <param name="productNumber">
        /// The product number that is used to identify a device.
        /// </param>
        /// <returns>
        /// The name of the device component if the product number was cached; otherwise <see langword="null"/>. 
        /// </returns>
        string ObtainComponentNameFromProductNumber(string productNumber);

        /// <summary>
        /// Occurs when the cache has been updated.
        /// </summary>
        event EventHandler CacheUpdated;

        /// <summary>
        /// Gets a value indicating that this instance has unsaved changes in its cache.
        /// </summary>
        bool IsCacheDirty { get; }

        /// <summary>
        /// Adds a product number and its associated device component's name to the cache.
        /// This method has no effect if the product number is already cached.
        /// </summary>
        /// <param name="productNumber">
        /// The product number to be cached.
        /// </param>
        /// <param name="componentName">
        /// The device component's name associated with the specified product number.
        /// </param>
        void Add(string productNumber, string componentName);
    }
}

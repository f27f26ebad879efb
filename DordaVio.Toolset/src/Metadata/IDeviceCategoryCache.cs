using System;
using DordaVio.Toolset.Licensing;

namespace DordaVio.Toolset.Metadata
{
	/// <summary>
	/// Caches the device category associated with a given metafile (before it is loaded).
	/// </summary>
	public interface IDeviceCategoryCache
    {
        /// <summary>
        /// Obtains the device category associated with the metafile.
        /// </summary>
        /// <param name="metafileName">The name of metafile to query.</param>
        /// <returns>The display name of the device category (if present).</returns>
        string ObtainDefaultDeviceCategory(string metafileName);

        /// <summary>
        /// Event fired when the cache has been updated (new values added or cache loaded), used to notify the UI to update itself.
        /// </summary>
        event EventHandler CacheUpdated;

        /// <summary>
        /// Adds the device category information to the cache associated with the specified metafile.
        /// </summary>
        /// <param name="metafileName">The metafile to be associated with the device category information.</param>
        /// <param name="deviceCategory">The device category to be cached.</param>
        void Add(string metafileName, string deviceCategory);
    }
}

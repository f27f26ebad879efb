using System;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Remembers the display names of devices by their metadata name.
    /// </summary>
    public interface IDeviceNameCache
    {
        /// <summary>
        /// Records the device name (and the names of its ancillary devices) for a metadata name.
        /// </summary>
        void Add(string metadataName, string deviceName, IEnumerable<string> ancillaryDeviceNames);

        /// <summary>
        /// Gets the device name recorded for a metadata name.
        /// </summary>
        string GetDeviceName(string metadataName);

        /// <summary>
        /// Occurs when a device name has been recorded.
        /// </summary>
        event EventHandler CacheUpdated;
    }
}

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
        /// Gets the names of the ancillary devices recorded for a device (by its metadata name or its device name);
        /// null when none are recorded.
        /// </summary>
        IEnumerable<string> GetAncillaryDeviceNames(string name);

        /// <summary>
        /// Occurs when a device name has been recorded.
        /// </summary>
        event EventHandler CacheUpdated;
    }
}

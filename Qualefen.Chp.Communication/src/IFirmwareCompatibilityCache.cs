using System;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Cache of firmware compatibility information
    /// </summary>
    public interface IFirmwareCompatibilityCache
    {
        /// <summary>
        /// Gets the name of the metafile compatible with the given firmware
        /// </summary>
        /// <param name="firmwareName">Firmware name</param>
        string ObtainCompatibleMetafileName(string firmwareName);

        /// <summary>
        /// Determines whether the given firmware is compatible with the device
        /// </summary>
        /// <param name="firmwareName">Firmware name</param>
        /// <param name="deviceVersion">Version reported by the device</param>
        /// <param name="deviceName">Device name</param>
        bool IsFirmwareCompatible(string firmwareName, Version deviceVersion, string deviceName);

        /// <summary>
        /// Raised when the cache has been updated
        /// </summary>
        event EventHandler CacheUpdated;

        /// <summary>
        /// Raised when the cache has been reset
        /// </summary>
        event EventHandler CacheReset;

        /// <summary>
        /// Adds a compatibility entry to the cache
        /// </summary>
        /// <param name="firmwareName">Firmware name</param>
        /// <param name="compatibleName">Compatible name</param>
        /// <param name="version">Version</param>
        void Add(string firmwareName, string compatibleName, Version version);
    }
}

using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface that provides access to the extended properties of a setup.
    /// </summary>
    public interface IExtendedProperties
    {
        /// <summary>
        /// List of setup tags
        /// </summary>
        IEnumerable<string> Tags { get; }

        /// <summary>
        /// Version of the setup
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Manufacturer version of the setup
        /// </summary>
        int ManufacturerVersion { get; }
    }
}

using DordaVio.Diagnostics;
using System;

namespace DordaVio.Toolset.Licensing
{
    /// <summary>
    /// Represents additional options available for a licensed manufacturer.
    /// </summary>
    public interface IManufacturer : IDisposable
    {
		/// <summary>
		/// Gets a value indicating whether this manufacturer is licensed successfully.
		/// </summary>
		bool IsLicensed { get; }

        /// <summary>
        /// The status of the license acquisition.
        /// </summary>
        string Status { get; }
        
        /// <summary>
        /// Gets the user level specified by the license included in the additional license information.
        /// </summary>
        int UserLevel { get; }
    }
}

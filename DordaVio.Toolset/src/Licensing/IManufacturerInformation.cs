using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace DordaVio.Toolset.Licensing
{
    /// <summary>
    /// Represents summary information about the license applied to a manufacturer.
    /// </summary>
    public interface IManufacturerInformation
    {
        /// <summary>
        /// Gets a value indicating whether the license is valid and contains all required special components.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// The name of the licensee.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The date that the license expires.
        /// </summary>
        DateTime Expires { get; }

        /// <summary>
        /// Gets a memory stream containing the protection code extracted from the certificate.
        /// </summary>
        MemoryStream ProtectionCode { get; }

        /// <summary>
        /// Obtains licenses for the manufacturer.
        /// </summary>
        /// <returns>A <see cref="IManufacturer"/> instance containing the obtained licenses.</returns>
        IManufacturer Obtain();
    }
}

using System;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides access to a number of properties exposed to the setup concerning the variant
    /// owning service. These properties are acquired dynamically from the owning service.
    /// If the owning service is not an active service - then safe, but meaningless values are supplied.
    /// </summary>
    public interface IVariant
    {
        /// <summary>
        /// Name of the Variant
        /// </summary>
        string VariantName { get; }

        /// <summary>
        /// returns the Variant Version
        /// </summary>
        System.Version VariantVersion { get; }

        /// <summary>
        /// Returns the Description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Returns verified Variant Properties
        /// </summary>
        /// <returns>Variant Properties</returns>
        VariantProperties ReadVerifiedVariantProperties();
    }
}

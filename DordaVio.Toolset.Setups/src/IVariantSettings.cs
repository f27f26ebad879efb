using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface for Variant Settings to implement and gets used on Validation
    /// </summary>
    public interface IVariantSettings
    {
        /// <summary>
        /// Returns variant setting validity
        /// True is validation is successful, false otherwise
        /// </summary>
        bool Validate(Action<ValidationSeverity, string> reportError);
    }
}

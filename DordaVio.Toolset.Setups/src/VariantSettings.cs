using System;
using System.Reflection;

#region Setups Assembly Attributes
[assembly: CLSCompliant(false)]
#endregion

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Experiment setup settings for a specific experiment variant.
    /// </summary>
    public abstract class VariantSettings : IVariantSettings
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="VariantSettings"/> type.
        /// </summary>
        protected VariantSettings()
        {
        }

        /// <summary>
        /// Validated the current <see cref="VariantSettings"/> node using the specified reporting delegate.
        /// </summary>
        /// <param name="reportError">
        /// A <see cref="Action{T1,T2}"/> delegate to invoke when
        /// errors are encountered during validation.
        /// </param>
        /// <returns>
        /// <c>true</c> if the validation succeeds and <c>false</c> otherwise.
        /// </returns>
        public abstract bool Validate(Action<ValidationSeverity, string> reportError);
    }
}

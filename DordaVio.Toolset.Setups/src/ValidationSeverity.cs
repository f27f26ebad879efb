using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// The severity of a validation result
    /// </summary>
    [EnumResourceManagerForLabels(typeof(Resources))]
    public enum ValidationSeverity
    {
        /// <summary>
        /// Validation result is purely informational
        /// </summary>
        Informational,

        /// <summary>
        /// Validation result has warning severity
        /// </summary>
        Warning,

        /// <summary>
        /// Validation result has error severity
        /// </summary>
        Error,

        /// <summary>
        /// Validation result has critical severity and is not editable, and generally will fail to save
        /// </summary>
        Critical
    }
}

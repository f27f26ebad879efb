namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Severity of a <see cref="ValidationIssue"/>.
    /// </summary>
    public enum ValidationSeverity
    {
        /// <summary>For information only.</summary>
        Informational,

        /// <summary>A problem that does not stop the package from being used.</summary>
        Warning,

        /// <summary>A problem that fails the validation.</summary>
        Error,

        /// <summary>A problem that fails the validation and makes the package unusable.</summary>
        Critical
    }
}

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// A breaking change declared by a code package.
    /// </summary>
    public interface IBreakingChange
    {
        /// <summary>
        /// Gets the version as written in the manifest.
        /// </summary>
        string VersionString { get; }

        /// <summary>
        /// Gets the parsed version; null until a parsable version string is set.
        /// </summary>
        System.Version Version { get; }

        /// <summary>
        /// Gets the message that describes the breaking change.
        /// </summary>
        string Message { get; }
    }
}

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// A PC file of a code package.
    /// </summary>
    public interface IPCFile
    {
        /// <summary>
        /// Gets the path of the file within the package.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets what shall be done with the file.
        /// </summary>
        string Verb { get; }
    }
}

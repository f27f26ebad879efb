namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// A CODE file of a code package.
    /// </summary>
    public interface ICodeFile
    {
        /// <summary>
        /// Gets the path of the file within the package.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Gets the section the file is loaded into.
        /// </summary>
        string Section { get; }

        /// <summary>
        /// Gets the name shown to the user.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets the ancillary device the file is for; empty for the main device.
        /// </summary>
        string AncillaryDevice { get; }

        /// <summary>
        /// Gets the port of the ancillary device.
        /// </summary>
        int Port { get; }
    }
}

using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Properties of a code package in a form the UI can use.
    /// </summary>
    public interface ICodePackageProperties
    {
        /// <summary>
        /// Gets the title of the package.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets the description of the package.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the minimum version of the Toolset required.
        /// </summary>
        System.Version MinimumToolsetVersion { get; }

        /// <summary>
        /// Gets the names of the auxiliary devices the package can update.
        /// </summary>
        Collection<string> AuxiliaryDevices { get; }

        /// <summary>
        /// Gets the name of the referenced metadata; null when there is none.
        /// </summary>
        string MetadataName { get; }

        /// <summary>
        /// Gets the version of the referenced metadata; null when there is none.
        /// </summary>
        System.Version MetadataVersion { get; }
    }
}

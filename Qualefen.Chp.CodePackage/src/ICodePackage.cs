namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// A loaded code package: its manifest and its properties.
    /// </summary>
    public interface ICodePackage
    {
        /// <summary>
        /// Gets the package manifest that describes the package.
        /// </summary>
        ICodePackageManifest Manifest { get; }

        /// <summary>
        /// Gets the properties of this package.
        /// </summary>
        ICodePackageProperties Properties { get; }
    }
}

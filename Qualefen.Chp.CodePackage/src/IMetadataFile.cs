namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// The metadata file of a code package.
    /// </summary>
    public interface IMetadataFile
    {
        /// <summary>
        /// Gets the path of the metadata file.
        /// </summary>
        string Path { get; }
    }
}

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// An element that can stand in the content of a code package manifest.
    /// </summary>
    public interface ICodePackageContent
    {
    }
}

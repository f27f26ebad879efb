namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// An element that can stand in the content of a code file or component.
    /// </summary>
    public interface ICodeFileContent
    {
    }
}

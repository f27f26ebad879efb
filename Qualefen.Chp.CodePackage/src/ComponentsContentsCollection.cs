using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Strongly typed collection of components metadata
    /// </summary>
    public class ComponentsContentsCollection : Collection<Component>
    {
    }
}

using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Strongly typed collection of dependency metadata
    /// </summary>
    public class DependenciesContentsCollection : Collection<Dependency>
    {
    }
}

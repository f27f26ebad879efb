using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Strongly typed collection of Project File metadata
    /// </summary>
    public class PCFilesContentCollection : Collection<PCFile>
    {
    }
}

using System.Windows;

namespace DordaVio.Toolset.Libraries.View
{
    /// <summary>
    /// The base of the windows that import library files into, or export them from, the library.
    /// </summary>
    public abstract class ImportExportWindowBase : Window
    {
        /// <summary>
        /// Gets the folders of the library.
        /// </summary>
        public static LibraryRootDirectory LibraryRootDirectory { get; } = new LibraryRootDirectory();
    }
}

using System.IO;

namespace DordaVio.Toolset.Libraries
{
    /// <summary>
    /// The folders the library files are kept in.
    /// </summary>
    public sealed class LibraryRootDirectory
    {
        private const string s_libraryFolderName = "Library";

        /// <summary>
        /// Gets the user's own library, a folder of the user's root store.
        /// </summary>
        public LibraryDirectory UserLibrary { get; } = new LibraryDirectory(Path.Combine(ApplicationDetails.RootStore, s_libraryFolderName));
    }

    /// <summary>
    /// A folder of library files.
    /// </summary>
    public sealed class LibraryDirectory
    {
        public LibraryDirectory(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Gets the path of the folder.
        /// </summary>
        public string Path { get; }
    }
}

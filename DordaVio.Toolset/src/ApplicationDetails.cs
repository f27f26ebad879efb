using System;
using System.IO;
using System.Reflection;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Names the application and the folders where it keeps the user's files: the root store
    /// under the user's local application data, and a hidden store beside it for the files the
    /// application keeps for itself (caches, options). Each Toolset version (major.minor) has a
    /// folder of its own in both, which the settings migration looks for.
    /// </summary>
    public static class ApplicationDetails
    {
        private const string s_hiddenStoreName = ".Toolset";

        /// <summary>
        /// Gets the full title of the application, as shown to the user.
        /// </summary>
        public static string FullApplicationTitle => "Lorlaria Toolset";

        /// <summary>
        /// Gets the name of the user's root store folder.
        /// </summary>
        public static string RootStoreName => "Lorlaria Toolset";

        /// <summary>
        /// Gets the version of the Toolset (that of this assembly, which the shell and its tools share).
        /// </summary>
        public static Version Version => typeof(ApplicationDetails).Assembly.GetName().Version;

        /// <summary>
        /// Gets the major and minor parts of <see cref="Version"/>, for example "11.0".
        /// </summary>
        public static string ShortVersion => Version.ToString(2);

        /// <summary>
        /// Gets the name of the application, as message boxes show it.
        /// </summary>
        public static string ApplicationName => FullApplicationTitle;

        /// <summary>
        /// Gets the product description of the data access library (the library that reads and writes the logged
        /// data files).
        /// </summary>
        public static string DataAccessProductDescription => s_dataAccessAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

        /// <summary>
        /// Gets the version of the data access library.
        /// </summary>
        public static Version DataAccessVersion => s_dataAccessAssembly.GetName().Version;

        private static readonly Assembly s_dataAccessAssembly = typeof(DordaVio.DataAccess.PdsFileCreator).Assembly;

        /// <summary>
        /// Gets the path of the user's root store folder, creating it if needed.
        /// </summary>
        public static string RootStore
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootStoreName, ShortVersion);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Gets the path of the hidden store folder, creating it if needed.
        /// </summary>
        public static string HiddenStore
        {
            get
            {
                var directory = Directory.CreateDirectory(Path.Combine(Directory.GetParent(RootStore).FullName, s_hiddenStoreName));
                directory.Attributes |= FileAttributes.Hidden;
                return directory.CreateSubdirectory(ShortVersion).FullName;
            }
        }

        /// <summary>
        /// Gets the path of a folder in the root store (e.g. "Setups", "Settings"), creating it if needed.
        /// </summary>
        public static string GetSubStore(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            return Directory.CreateDirectory(Path.Combine(RootStore, name)).FullName;
        }

        /// <summary>
        /// Gets the path of a folder in the hidden store, creating it if needed.
        /// </summary>
        public static string GetHiddenSubStore(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            return Directory.CreateDirectory(Path.Combine(HiddenStore, name)).FullName;
        }

        /// <summary>
        /// Gets the path of a file in the hidden store (the file itself is not created).
        /// </summary>
        public static string GetHiddenFileLocation(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            return Path.Combine(HiddenStore, fileName);
        }
    }
}

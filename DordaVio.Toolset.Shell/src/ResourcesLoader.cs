namespace DordaVio.Toolset.Shell
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Markup;
    using DordaVio.Diagnostics;

    /// <summary>
    /// Loads the application wide resource dictionaries: the loose XAML files of a folder beside the program are
    /// merged into the application's resources, in name order, so their keys win over App.xaml's.
    /// </summary>
    internal static class ResourcesLoader
    {
        private const string s_source = "ResourcesLoader";

        /// <summary>
        /// The folder, beside the program, whose resource dictionaries are loaded.
        /// </summary>
        internal const string ResourcesFolderName = "Resources";

        public static void LoadResources()
        {
            LoadDictionaries(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourcesFolderName));
        }

        /// <summary>
        /// Merges every *.xaml resource dictionary of <paramref name="folder"/> into the current application's
        /// resources; a file that fails to load is logged and skipped. Nothing happens without an application.
        /// </summary>
        internal static void LoadDictionaries(string folder)
        {
            Application application = Application.Current;
            if (application == null || !Directory.Exists(folder))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(folder, "*.xaml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        if (XamlReader.Load(stream) is ResourceDictionary dictionary)
                        {
                            application.Resources.MergedDictionaries.Add(dictionary);
                            Log.Add(Severity.Debug, s_source, "Loaded resources '{0}'", file);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XamlParseException)
                {
                    Log.Add(s_source, ex);
                }
            }
        }
    }
}

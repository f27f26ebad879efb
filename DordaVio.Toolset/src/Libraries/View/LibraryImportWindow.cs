using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Libraries.View
{
    /// <summary>
    /// Lets the user pick library files of some categories from the user's library and opens them.
    /// </summary>
    public class LibraryImportWindow : ImportExportWindowBase
    {
        private readonly ListBox m_files;

        public LibraryImportWindow(Guid category)
            : this(new[] { category }, false)
        {
        }

        public LibraryImportWindow(Guid category, bool multiselect)
            : this(new[] { category }, multiselect)
        {
        }

        public LibraryImportWindow(IEnumerable<Guid> categories)
            : this(categories, false)
        {
        }

        public LibraryImportWindow(IEnumerable<Guid> categories, bool multiselect)
        {
            if (categories == null)
                throw new ArgumentNullException(nameof(categories));

            var wanted = new HashSet<Guid>(categories);
            string folder = LibraryRootDirectory.UserLibrary.Path;
            IEnumerable<string> paths = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*" + LibraryFile.FileExtensionWithPeriod, SearchOption.AllDirectories)
                : Enumerable.Empty<string>();

            m_files = new ListBox
            {
                SelectionMode = multiselect ? SelectionMode.Extended : SelectionMode.Single,
                DisplayMemberPath = nameof(Entry.Name),
                MinHeight = 200,
                ItemsSource = paths
                    .Where(path => LibraryFile.TryReadCategory(path, out Guid category) && wanted.Contains(category))
                    .Select(path => new Entry(path, folder))
                    .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(),
            };
            m_files.MouseDoubleClick += (sender, e) => Accept();

            Content = DialogLayout.Create(m_files, Accept, () => DialogResult = false);
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Opens the (first) file the user picked: a reader of its content.
        /// </summary>
        public BinaryReader OpenSelectedFile()
        {
            return OpenSelectedFiles().FirstOrDefault();
        }

        /// <summary>
        /// Opens every file the user picked: a reader of the content of each.
        /// </summary>
        public IList<BinaryReader> OpenSelectedFiles()
        {
            return m_files.SelectedItems.Cast<Entry>()
                .Select(entry => LibraryFile.OpenReader(File.OpenRead(entry.Path), out Guid _))
                .ToList();
        }

        private void Accept()
        {
            if (m_files.SelectedItems.Count > 0)
                DialogResult = true;
        }

        private sealed class Entry
        {
            public Entry(string path, string folder)
            {
                Path = path;
                string relative = path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? path.Substring(folder.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) : path;
                Name = System.IO.Path.ChangeExtension(relative, null);
            }

            public string Path { get; }

            public string Name { get; }
        }
    }
}

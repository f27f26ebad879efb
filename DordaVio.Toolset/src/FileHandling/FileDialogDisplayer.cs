using System;
using System.Collections.Generic;
using System.Windows;
using DialogResult = System.Windows.Forms.DialogResult;
using Microsoft.Win32;

namespace DordaVio.Toolset.FileHandling
{
    /// <summary>
    /// Shows the file dialogs of the application: the rename window and the common open and save dialogs.
    /// </summary>
    public sealed class FileDialogDisplayer : IFileDialogDisplayer
    {
        private FileDialogDisplayer()
        {
        }

        public static FileDialogDisplayer Instance { get; } = new FileDialogDisplayer();

        public bool Rename(string title, string currentFileName, out string newFileName, Window parentWindow, Func<string, bool> isNameInUse, int maxFileNameLength)
        {
            return RenameFileWindow.Rename(title, currentFileName, out newFileName, parentWindow, isNameInUse, maxFileNameLength);
        }

        public DialogResult Open(string title, string filter, out IEnumerable<string> fileNames)
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter, Multiselect = true };
            bool chosen = dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true;
            fileNames = chosen ? dialog.FileNames : new string[0];
            return chosen ? DialogResult.OK : DialogResult.Cancel;
        }

        public DialogResult Open(string title, string filter, out string fileName)
        {
            return Open(title, filter, null, null, out fileName);
        }

        public DialogResult Open(string title, string filter, string initialDirectory, Window window, out string fileName)
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter, InitialDirectory = initialDirectory ?? string.Empty };
            bool chosen = dialog.ShowDialog(window ?? System.Windows.Application.Current?.MainWindow) == true;
            fileName = chosen ? dialog.FileName : null;
            return chosen ? DialogResult.OK : DialogResult.Cancel;
        }

        public DialogResult Save(string title, string filter, string initialDirectory, string fileName, out string targetFileName)
        {
            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                InitialDirectory = initialDirectory ?? string.Empty,
                FileName = fileName ?? string.Empty,
                OverwritePrompt = true,
            };
            bool chosen = dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true;
            targetFileName = chosen ? dialog.FileName : null;
            return chosen ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}

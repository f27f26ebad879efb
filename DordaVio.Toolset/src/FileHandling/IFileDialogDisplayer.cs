using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DordaVio.Toolset.FileHandling
{
    /// <summary>
    /// Specifies methods to display common file dialogs to the user.
    /// </summary>
    public interface IFileDialogDisplayer
    {
        /// <summary>
        /// Displays a file dialog that allows the user to rename a given file.
        /// </summary>
        /// <param name="title">The title of the window displayed to the user</param>
        /// <param name="currentFileName">The current name of the file to rename</param>
        /// <param name="newFileName">Receives the new name of the file to rename</param>
        /// <param name="parentWindow">The parent window for the prompt to rename</param>
        /// <param name="isNameInUse">A function that determines whether the desired new name is already in use</param>
        /// <param name="maxFileNameLength">Indicates the maximum number of characters that can be used in a file name</param>
        /// <returns>
        /// True if the user chose to rename the file; false if the user chose to cancel the operation.
        /// </returns>
        bool Rename(string title, string currentFileName, out string newFileName, Window parentWindow, Func<string, bool> isNameInUse, int maxFileNameLength);

        /// <summary>
        /// Displays a file dialog that allows the user to open one or multiple files.
        /// </summary>
        /// <param name="title">The title of the window displayed to the user</param>
        /// <param name="fileNames">Receives the file paths that the user selected</param>
        /// <returns>
        /// true if the file was successfully selected; false if the user chose to cancel the operation
        /// </returns>
        DialogResult Open(string title, string filter, out IEnumerable<string> fileNames);

        /// <summary>
        /// Displays a file dialog that allows the user to open a single file
        /// </summary>
        /// <param name="filter">Filter determining which file types are displayed</param>
        /// <param name="title">The title of the window displayed to the user</param>
        /// <param name="fileName">Receives the path of the file that the user selected</param>
        /// <returns>
        /// true if the file was successfully selected, false if the user canceled the dialog.
        /// </returns>
        DialogResult Open(string title, string filter, out string fileName);

        /// <summary>
        /// Displays a file dialog that allows the user to select a file to open.
        /// </summary>
        /// <param name="title">The title of the window displayed to the user</param>
        /// <param name="filter">Filters the files shown in the dialog's view</param>
        /// <param name="initialDirectory">The directory that the user should be initially prompted about</param>
        /// <param name="window">The window that the dialog will be modal to</param>
        /// <param name="fileName">Receives the path of the file that the user selected</param>
        /// <returns>
        /// True if the user selected a file, false if the user chose to cancel the selection operation.
        /// </returns>
        DialogResult Open(string title, string filter, string initialDirectory, Window window, out string fileName);
        
        /// <summary>
        /// Used to show save file dialog interface
        /// </summary>
        /// <param name="title">Title of the dialog</param>
        /// <param name="filter">Filter for the type of files to show</param>
        /// <param name="initialDirectory">Initial directory to display</param>
        /// <param name="fileName">Default file name to save</param>
        /// <param name="targetFileName">Target name of the file</param>
        DialogResult Save(string title, string filter, string initialDirectory, string fileName, out string targetFileName);
    }
}

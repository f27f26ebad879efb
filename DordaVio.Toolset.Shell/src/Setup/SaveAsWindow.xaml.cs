using System;
using System.Windows;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.FileHandling;
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// Window for Saving a setup either with or without the history (i.e. "Save As").
	/// </summary>
	public partial class SaveAsWindow : Window
	{
		/// <summary>
		/// The s_title.
		/// </summary>
		private const string s_title = "Save Setup As";

		/// <summary>
		/// Initializes a new instance of the <see cref="SaveAsWindow"/> class.
		/// </summary>
		/// <param name="viewModel">The view model.</param>
		private SaveAsWindow(RenameFileViewModel viewModel)
		{
			DataContext = viewModel;
			InitializeComponent();
		}

		/// <summary>
		/// Called when [save with].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void SaveWith_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			DialogResult = true;
			// The flag is set together with DialogResult so SaveAs can read it once ShowDialog
			// returns.
			m_saveVersionHistory = true;
			Close();
		}

		/// <summary>
		/// Called when [save without].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void SaveWithout_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			DialogResult = true;
			m_saveVersionHistory = false;
			Close();
		}

		/// <summary>
		/// Called when [cancel].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			// Cancel leaves m_saveVersionHistory at its default of true, but SaveAs returns false,
			// so callers must check the result before reading that flag.
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Support of "Save As" for CH&amp;P toolset <see cref="Workspace"/> is via a file dialog, but the Lorlaria Toolset
		/// has it's setup versions in the Setup Repository. This would be a UI wrapper for what is basically a simple Text box.
		/// </summary>
		/// <remarks>The UI should be similar to the rename setup version window, but with the extra buttons.</remarks>
		/// <returns></returns>
		public static bool SaveAs(string currentFileName, bool setupHasVersionHistory, out string newFileName, out bool saveVersionHistory, Func<string, bool> isNameInUse, int maxFileNameLength)
		{
			bool result = false;
			// Only setups that have history get the three-button window; the rest use the plain
			// rename window and never keep history.
			if (setupHasVersionHistory)
			{
				// based on RenameSeupWindow code, with older renaming semantics
				RenameFileViewModel viewModel = new RenameFileViewModel(currentFileName, isNameInUse, maxFileNameLength);
				SaveAsWindow window = new SaveAsWindow(viewModel) { Owner = Application.Current.MainWindow, Title = s_title };

				result = window.ShowDialog().GetValueOrDefault();
				// On cancel the new name falls back to the current name, so the out value is never
				// left unset.
				newFileName = (result == true) ? viewModel.NewName : currentFileName;
				saveVersionHistory = window.m_saveVersionHistory;
			}
			else
			{
				// No setup versions, so just need the simple one to basically just set a new filename
				saveVersionHistory = false;
				// The null argument is passed as given to RenameFileWindow.Rename.
				result = RenameFileWindow.Rename(s_title, currentFileName, out newFileName, null, isNameInUse, maxFileNameLength);
			}

			return result;
		}

		/// <summary>
		/// The with/without status
		/// </summary>
		private bool m_saveVersionHistory = true;
	}
}

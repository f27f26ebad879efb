using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DordaVio.Toolset.FileHandling
{
    /// <summary>
    /// Asks the user for the new name of a file.
    /// </summary>
    public class RenameFileWindow : Window
    {
        private readonly RenameFileViewModel m_viewModel;

        private RenameFileWindow(RenameFileViewModel viewModel)
        {
            m_viewModel = viewModel;
            DataContext = viewModel;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var name = new TextBox { MinWidth = 300, Margin = new Thickness(0, 0, 0, 8) };
            name.SetBinding(TextBox.TextProperty, new Binding(nameof(RenameFileViewModel.NewName))
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                ValidatesOnDataErrors = true,
            });

            var ok = new Button { Content = "OK", MinWidth = 75, Margin = new Thickness(0, 0, 4, 0), IsDefault = true };
            ok.SetBinding(IsEnabledProperty, new Binding(nameof(RenameFileViewModel.IsValid)));
            ok.Click += (sender, e) => DialogResult = true;
            var cancel = new Button { Content = "Cancel", MinWidth = 75, IsCancel = true };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(name);
            panel.Children.Add(buttons);
            Content = panel;

            Loaded += (sender, e) =>
            {
                name.Focus();
                name.SelectAll();
            };
        }

        /// <summary>
        /// Shows the window owned by <paramref name="parentWindow"/> (the main window when null).
        /// </summary>
        /// <returns>True when the user chose a new name, returned in <paramref name="newFileName"/>; else false, and
        /// <paramref name="newFileName"/> is the current name.</returns>
        public static bool Rename(string title, string currentFileName, out string newFileName, Window parentWindow, Func<string, bool> isNameInUse, int maxFileNameLength)
        {
            var viewModel = new RenameFileViewModel(currentFileName, isNameInUse, maxFileNameLength);
            var window = new RenameFileWindow(viewModel)
            {
                Title = title,
                Owner = parentWindow ?? Application.Current?.MainWindow,
            };

            bool result = window.ShowDialog() == true;
            newFileName = result ? viewModel.NewName.Trim() : currentFileName;
            return result;
        }
    }
}

namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Windows;

    public partial class EditTagsWindow : Window
    {
        private EditTagsWindow(EditTagsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Setting DialogResult to true makes ShowDialog return true; closing the window any
            // other way makes Show return false.
            viewModel.Closed += (sender, args) =>
                {
                    DialogResult = true;
                    Close();
                };
        }

        internal static bool Show(EditTagsViewModel viewModel, Window ownerWindow)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            var window = new EditTagsWindow(viewModel)
                             {
                                 Owner = ownerWindow ?? Application.Current.MainWindow,
                                 Title = SetupResources.EditTagsWindow_Title
                             };
            return window.ShowDialog() == true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus to the tag input element as soon as the window has loaded.
            m_tagInputField.Focus();
        }
    }
}

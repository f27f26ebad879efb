/*
 * Window for creating a setup version; the view model's Created event closes it with DialogResult
 * set to true.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    public sealed partial class CreateSetupVersionWindow : Window
    {
        internal CreateSetupVersionWindow(ICreateSetupVersionViewModel viewModel)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();

            viewModel.Created += (sender, args) =>
            {
                DialogResult = true;
                Close();
            };
        }
    }
}

/*
 * Window that takes its view model as data context and closes itself when the view model raises
 * Close, so closing is driven from the view model rather than the code-behind.
 */
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views
{
    /// <summary>
    /// Interaction logic for CreateMergeFileWindow.xaml
    /// </summary>
    public partial class CreateMergeFileWindow : Window
    {
        public CreateMergeFileWindow(CreateMergeFileViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }
            InitializeComponent();
            this.DataContext = viewModel;

            viewModel.Close += viewModel_Close;
        }

        /// <summary>
        /// Unhooks the handler before closing so the view model's event no longer references this
        /// window after it closes.
        /// </summary>
        private void viewModel_Close(object sender, EventArgs e)
        {
            ((CreateMergeFileViewModel)this.DataContext).Close -= viewModel_Close;

            Close();
        }
    }
}

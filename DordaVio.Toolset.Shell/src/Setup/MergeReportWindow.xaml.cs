/*
 * Hosts a MergeReportViewModel as its data context and closes with a positive dialog result when
 * the view model raises Close. It must be shown with ShowDialog, because setting DialogResult
 * otherwise throws.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    public partial class MergeReportWindow
    {
        internal MergeReportWindow(MergeReportViewModel viewModel)
        {
            if (viewModel == null) 
                throw new ArgumentNullException("viewModel");

            InitializeComponent();
            DataContext = viewModel;

            viewModel.Close += viewModel_Close;
        }

        private void viewModel_Close(object sender, EventArgs e)
        {
            ((MergeReportViewModel)DataContext).Close -= viewModel_Close;

            // DialogResult is set before closing so the caller's ShowDialog returns true.
            DialogResult = true;
            Close();
        }
    }
}

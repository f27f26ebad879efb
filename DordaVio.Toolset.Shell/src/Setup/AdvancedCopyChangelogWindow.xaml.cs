/*
 * Shows the advanced copy view model as a modal dialog. The view model's Close event sets
 * DialogResult to true, so Show returns true only when the user finished with Copy; closing the
 * window any other way returns false.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    public sealed partial class AdvancedCopyChangelogWindow : Window
    {
        #region Constructors

        private AdvancedCopyChangelogWindow(IAdvanceCopyChangelogViewModel viewModel)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();

            viewModel.Close += (sender, args) =>
            {
                DialogResult = true;
                Close();
            };
        }

        #endregion // Constructors

        #region Methods

        internal static bool Show(IAdvanceCopyChangelogViewModel viewModel, Window ownerWindow)
        {
            AdvancedCopyChangelogWindow window = new AdvancedCopyChangelogWindow(viewModel);
            window.Owner = ownerWindow;
            bool? result = window.ShowDialog();
            return result == true;
        }

        #endregion // Methods
    }
}

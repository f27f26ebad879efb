namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for SetupsColumnOptionsWindow.xaml
    /// </summary>
    public partial class SetupsColumnOptionsWindow
    {
        private readonly ISetupsColumnOptionsViewModel m_viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupsColumnOptionsWindow"/> class.
        /// </summary>
        /// <param name="viewModel">A viewModel containing default values for columns and a reference to a <see cref="ISetupsColumnOptions"/> instance.</param>
        private SetupsColumnOptionsWindow(ISetupsColumnOptionsViewModel viewModel)
        {
            InitializeComponent();
            // The view model is kept so the double-click handlers can run its commands directly.
            DataContext = m_viewModel = viewModel;
            viewModel.Closed += (sender, result) =>
            {
                // Setting DialogResult already closes a modal window. ShowDialog then returns this
                // value, which Show compares with true.
                DialogResult = result;
                Close();
            };
        }

        /// <summary>
        /// Display a <see cref="SetupsColumnOptionsWindow"/> window.
        /// </summary>
        /// <param name="viewModel">A reference to a <see cref="ISetupsColumnOptions"/> instance.</param>
        /// <param name="ownerWindow">The owner window.</param>
        /// <returns><see langword="true"/> if the options were changed.</returns>
        internal static bool Show(ISetupsColumnOptionsViewModel viewModel, Window ownerWindow)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            var window = new SetupsColumnOptionsWindow(viewModel)
            {
                Owner = ownerWindow
            };

            // Closing with Cancel or the title bar gives false or null, and both count as
            // unchanged.
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// Fixed columns are deselected as soon as they are picked, so they cannot be removed or
        /// moved. Items without a generated container stay selected, and the view model ignores
        /// them.
        /// </summary>
        private void InUseListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var control = (System.Windows.Controls.ListBox)sender;

            foreach (ISetupsColumnViewModel column in e.AddedItems)
            {
                if (column.IsFixed)
                {
                    var item = control.ItemContainerGenerator.ContainerFromItem(column) as System.Windows.Controls.ListBoxItem;

                    if (item != null)
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Execute is called without checking CanExecute. OnRemove only acts on non-fixed selected
        /// items, so double-clicking a fixed column does nothing.
        /// </summary>
        private void InUseColumnListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            m_viewModel.RemoveCommand.Execute(null);
        }

        /// <summary>
        /// Execute is called without checking CanExecute. With nothing selected, OnAdd's loop
        /// simply does nothing.
        /// </summary>
        private void AvailableColumnListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            m_viewModel.AddCommand.Execute(null);
        }
    }
}

/*
 * Shows a dialog bound to a BaseChangeVariantViewModel and closes it in two ways. When the view
 * model raises Close, the dialog result follows the cancel flag. A double-click on a list item
 * runs the change command on the current variant. Each path removes the Close handler before
 * closing the window.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Input;

    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "USed to implement base 'UpdateCanExecute'.")]
    public partial class ChangeVariantWindow : Window
    {
        public ChangeVariantWindow(BaseChangeVariantViewModel viewModel)
        {
            // The check runs before InitializeComponent, so a null view model fails before any UI
            // is built.
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            this.InitializeComponent();

            this.DataContext = viewModel;
            // This subscription stays until one of the two close paths removes it.
            viewModel.Close += this.viewModel_Close;
        }

        private void viewModel_Close(object sender, CancelEventArgs e)
        {
            // A cancelled close reports false to ShowDialog, any other close reports true.
            this.DialogResult = !e.Cancel;

            ((BaseChangeVariantViewModel)sender).Close -= this.viewModel_Close;

            this.Close();
        }

        private void ListViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // If the DataContext is not this view model type, the cast yields null and the
            // double-click does nothing.
            BaseChangeVariantViewModel vm = this.DataContext as BaseChangeVariantViewModel;

            if (vm != null)
            {
                // The variant passed is the collection view's CurrentItem. If the command refuses
                // it, the window stays open.
                if (vm.ChangeCommand.CanExecute(vm.Variants.CurrentItem))
                {
                    vm.ChangeCommand.Execute(vm.Variants.CurrentItem);
                    // Unhooked first because this path closes the window itself, leaving
                    // DialogResult unset.
                    vm.Close -= this.viewModel_Close;

                    this.Close();
                }
            }
        }
    }
}

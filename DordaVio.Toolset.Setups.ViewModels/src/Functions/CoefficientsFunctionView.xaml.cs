using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    /// <summary>
    /// Deprecated; moved to DordaVio.Toolset.Metadata.Core.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class CoefficientsFunctionView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CoefficientsFunctionView"/> class.
        /// </summary>
        public CoefficientsFunctionView()
        {
            InitializeComponent();
            DataContextChanged += CoefficientsFunctionView_DataContextChanged;
        }

        /// <summary>
        ///  When the DataContext changes, need to clear the HasValidationError values on the DataGrid rows so that they will
        ///  have their row templates reevaluated and get the correct error validation state.
        /// </summary>
        private void CoefficientsFunctionView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CoefficientsFunctionViewModel vm = e.OldValue as CoefficientsFunctionViewModel;
            if (vm != null)
            {
                // Unhooks from the previous function so a view that is switched to another view
                // model stops reacting to the old one's errors.
                vm.Function.ErrorsChanged -= Function_ErrorsChanged;
            }

            vm = e.NewValue as CoefficientsFunctionViewModel;
            if (vm != null)
            {
                vm.Function.ErrorsChanged += Function_ErrorsChanged;
            }
        }

        private void Function_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (Coefficients != null && Coefficients.ItemsSource != null)
            {
                // Rows not yet realised have no container and are skipped; they get their
                // validation state once they are generated.
                foreach (var item in Coefficients.ItemsSource)
                {
                    var row = Coefficients.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                    if (row != null)
                    {
                        // Re-runs the row's validation rules without pushing values to the source,
                        // so only the error display is refreshed.
                        row.BindingGroup.ValidateWithoutUpdate();
                    }
                }
            }
        }
    }
}

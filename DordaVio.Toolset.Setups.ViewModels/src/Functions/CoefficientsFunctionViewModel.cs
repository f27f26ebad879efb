/*
 * Wraps a CoefficientsFunction for editing: it keeps the formatted Equation in step with the
 * coefficient list and offers add and remove commands plus a clipboard paste. The constructor
 * subscribes to the list's CollectionChanged and to OrderChanged and ValueChanged on each existing
 * coefficient. The collection handler moves those per-item subscriptions as items leave or arrive,
 * so an edit to any listed coefficient re-runs RefreshEquation. Add and remove both go through
 * Function.Coefficients, so their refresh arrives through CollectionChanged rather than being
 * called directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    /// <summary>
    /// Deprecated; moved to DordaVio.Toolset.Metadata.Core.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class CoefficientsFunctionViewModel : MathFunctionViewModelBase
    {
        /// <summary>
        /// OnRefresh is overridable and is called at the end of this constructor; the suppression
        /// covers that call.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal CoefficientsFunctionViewModel(CoefficientsFunction function)
            : base(function)
        {
            if (function == null) throw new ArgumentNullException("function");
            Function = function;
            Function.Coefficients.CollectionChanged += Coefficients_CollectionChanged;

            // Both commands read IsReadOnly once, here, to set their disabled state.
            RemoveCoefficient = new ParameterCommand<Coefficient>(OnRemoveEntry) { IsExecuteDisabled = IsReadOnly };
            AddCoefficient = new ParameterlessCommand(OnAddEntry) { IsExecuteDisabled = IsReadOnly };

            // Coefficients already in the list raise no CollectionChanged, so their change events
            // are wired by hand here.
            foreach (Coefficient item in Function.Coefficients)
            {
                item.OrderChanged += coefficient_CoefficientChanged;
                item.ValueChanged += coefficient_CoefficientChanged;
            }

            OnRefresh();
        }

        public CoefficientsFunction Function { get; private set; }

        public ParameterCommand<Coefficient> RemoveCoefficient { get; private set; }
        public ParameterlessCommand AddCoefficient { get; private set; }

        private void Coefficients_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Items that left the list are detached so they stop triggering refreshes, new ones
            // are attached, and the equation is rebuilt once after both.
            if (e.OldItems != null)
            {
                foreach (Coefficient item in e.OldItems)
                {
                    item.OrderChanged -= coefficient_CoefficientChanged;
                    item.ValueChanged -= coefficient_CoefficientChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (Coefficient item in e.NewItems)
                {
                    item.OrderChanged += coefficient_CoefficientChanged;
                    item.ValueChanged += coefficient_CoefficientChanged;
                }
            }
            RefreshEquation();
        }

        private void coefficient_CoefficientChanged(object sender, System.EventArgs e)
        {
            // Only a coefficient still in the list causes a refresh; events from any other sender
            // are ignored.
            if (Function.Coefficients.Contains(sender as Coefficient))
            {
                RefreshEquation();
            }
        }

        private void OnRemoveEntry(Coefficient coefficient)
        {
            Function.Coefficients.Remove(coefficient);
        }

        private void OnAddEntry()
        {
            // Setter appends the new entry at the end. Seed the 
            // new entry with the last entry's Order + 1.
            int nextOrder;
            if (Function.Coefficients.Any())
            {
                // Example: if the last entry has Order 3, the new entry gets 4. The value comes
                // from the last entry, not the highest Order.
                nextOrder = Function.Coefficients.Last().Order + 1;
            }
            else
            {
                nextOrder = 1;
            }

            // Add takes an order and appends a coefficient; CollectionChanged then subscribes it
            // and refreshes the equation.
            Function.Coefficients.Add(nextOrder);
        }

        protected override void OnRefresh()
        {
            RefreshEquation();
        }

        private void RefreshEquation()
        {
            Equation = Function.Format(InputName, Output.Name);
        }

        internal void Paste(Collection<string[]> clipboardData, int startRowIndex, int startColumnIndex)
        {
            if (IsReadOnly) throw new InvalidOperationException("This table is read-only");

            // start pasting rows
            using (Function.Setup.GetUndoToken(Resources.UndoToken_PasteCells))
            {
                // Clipboard rows go to consecutive coefficient rows from startRowIndex, and a row
                // is appended when the index reaches the count. Example: with 3 coefficients,
                // start row 2 and 3 clipboard rows, row 2 is overwritten and rows 3 and 4 are
                // appended. startRowIndex must not exceed the count, or ElementAt throws.
                for (int indexRows = 0, rowIndex = startRowIndex; indexRows < clipboardData.Count; indexRows++)
                {
                    // add new empty row if required
                    if (rowIndex == Function.Coefficients.Count) OnAddEntry();

                    // get value row
                    var row = Function.Coefficients.ElementAt(rowIndex);

                    // paste into column if exists
                    for (int indexCols = 0, colIndex = startColumnIndex, colCount = clipboardData[indexRows].Length; 
                         colIndex < 2 && indexCols < colCount; 
                         colIndex++, indexCols++)
                    {
                        double result;
                        // Column 0 is Order and column 1 is Value, and cells past column 1 are
                        // dropped, so a paste starting at column 1 writes only its first cell into
                        // Value. Text that doesn't parse under the current culture becomes NaN.
                        if (!double.TryParse(clipboardData[indexRows][indexCols], out result))
                        {
                            result = double.NaN;
                        }

                        // Order is truncated to int, so "2.7" gives 2 and NaN gives 0. Value keeps
                        // NaN as it is.
                        if (colIndex == 0)
                        {
                            // first column is order!
                            row.Order = double.IsNaN(result) ? 0 : (int)result;
                        }
                        else
                        {
                            row.Value = result;
                        }
                    }

                    // increment row look up
                    rowIndex++;
                }
            }
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup {
    /// <summary>
    /// Represents a currently selected row in <see cref="SetupsDataGrid"/>.
    /// </summary>
    internal sealed class SetupsDataGridRow : DataGridRow, IDisposable {
        private SetupsDataGrid? m_dataGrid;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupsDataGridRow"/> class.
        /// </summary>
        /// <param name="dataGrid">The <see cref="SetupsDataGrid"/> associated with this row instance.</param>
        public SetupsDataGridRow(SetupsDataGrid dataGrid) {
            m_dataGrid = dataGrid ?? throw new ArgumentNullException(nameof(dataGrid));
            // The grid's event keeps a reference to this row, so the row stays reachable until
            // Dispose removes this handler.
            dataGrid.SelectionChanged += SetupsDataGrid_SelectionChanged;

            // The row's DataContext may not be set yet during construction, so the flag is
            // recomputed once the row loads.
            Loaded += (_, _) => {
                UpdateSelection();
            };

            UpdateSelection();
        }

        /// <summary>
        /// Releases all resources used by this <see cref="SetupsDataGridRow"/>.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by this <see cref="SetupsDataGridRow"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
        private void Dispose(bool disposing) {
            // Only event handlers are released here, and those are managed, so the finalizer path
            // has nothing to do.
            if (!disposing)
                return;

            // Clearing the reference lets a second Dispose call pass without unsubscribing twice.
            if (m_dataGrid is not null) {
                m_dataGrid.SelectionChanged -= SetupsDataGrid_SelectionChanged;
                m_dataGrid = null;
            }
        }

        public static readonly DependencyProperty IsSetupSelectedProperty = DependencyProperty.Register(nameof(IsSetupSelected), typeof(Boolean), typeof(SetupsDataGridRow), new PropertyMetadata(false));

        /// <summary>
        /// Indicates whether this setup is currently selected.
        /// </summary>
        public Boolean IsSetupSelected {
            get => (Boolean)GetValue(IsSetupSelectedProperty);
            private set => SetValue(IsSetupSelectedProperty, value);
        }

        private void SetupsDataGrid_SelectionChanged(Object sender, SelectionChangedEventArgs e) => UpdateSelection();

        private void UpdateSelection() {
            Boolean isSelected = m_dataGrid!.SelectedItems.Contains(DataContext);

            // Writing only on a change leaves the property at its default false until the row
            // first becomes selected.
            if (isSelected != IsSetupSelected)
                IsSetupSelected = isSelected;
        }
    }
}

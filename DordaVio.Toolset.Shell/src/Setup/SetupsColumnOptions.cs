namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Shell.Properties;

    /// <summary>
    /// A class that implements <see cref="ISetupsColumnOptions"/> to manage column
    /// options for the setups window.
    /// </summary>
    internal sealed class SetupsColumnOptions : ISetupsColumnOptions
    {
        /// <summary>
        /// The static constructor builds FixedColumns before AllSelectableColumns because the
        /// second list filters against the first; swapping the two assignments would hit a null
        /// list.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "performed explicitly; more readable")]
        static SetupsColumnOptions()
        {
            FixedColumns = new List<SetupsDataGridColumn>
            {
                SetupsDataGridColumn.Favorites,
                SetupsDataGridColumn.Name
            };

            // Every enum value except Favorites and Name. Adding a new enum member makes it
            // selectable with no other change here.
            AllSelectableColumns = Enum.GetValues(typeof(SetupsDataGridColumn))
                .Cast<SetupsDataGridColumn>()
                .Where(col => !FixedColumns.Contains(col))
                .ToList();
        }

        private readonly Settings m_settings = Settings.Default;
        private readonly List<SetupsDataGridColumn> m_selectedColumns = new List<SetupsDataGridColumn>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupsColumnOptions"/> class.
        /// </summary>
        /// <remarks>
        /// To maintain backward compatibility where new SetupsColumns appear even if the
        /// user has previously 'opted out' of the default columns list (because the saved
        /// list will not contain the new columns); if the stored list of selected columns
        /// is missing then the columns will default to All. If the stored list is not
        /// missing then if can be used as is even if the user has (previously) de-selected
        /// all columns.
        /// </remarks>
        public SetupsColumnOptions()
        {
            // A null setting means nothing was ever saved, so every selectable column is shown. An
            // empty saved list is kept as it is, so a user who removed everything keeps an empty
            // selection.
            if (m_settings.SelectedSetupsColumns != null) 
            {
                foreach (var selectedColumn in m_settings.SelectedSetupsColumns)
                {
                    // Names that no longer parse, such as a renamed or deleted enum member, are
                    // dropped without an error. The rest keep their saved order.
                    if (Enum.TryParse(selectedColumn, out SetupsDataGridColumn column))
                    {
                        m_selectedColumns.Add(column);
                    }
                }
            }
            else
            {
                m_selectedColumns.AddRange(AllSelectableColumns);
            }
        }

        /// <inheritdoc />
        public IEnumerable<SetupsDataGridColumn> SelectedColumns => m_selectedColumns;

        /// <inheritdoc />
        public event EventHandler SelectedColumnsChanged;

        /// <summary>
        /// Gets a collection of all selectable columns.
        /// </summary>
        public static IEnumerable<SetupsDataGridColumn> AllSelectableColumns { get; }

        /// <summary>
        /// Gets a collection of fixed columns that cannot be removed.
        /// </summary>
        public static IEnumerable<SetupsDataGridColumn> FixedColumns { get; }

        /// <inheritdoc/>
        public bool SetSelectedColumns(IEnumerable<SetupsDataGridColumn> selectedColumns)
        {
            var changed = false;

            // Order matters to this comparison, so reordering alone counts as a change. An
            // identical sequence neither saves nor raises the event.
            if (!Enumerable.SequenceEqual(m_selectedColumns, selectedColumns))
            {
                m_selectedColumns.Clear();
                m_selectedColumns.AddRange(selectedColumns);
                // The choice is saved before the event fires, so handlers that build a new
                // instance from the settings see the new list.
                Save();
                changed = true;
                SelectedColumnsChanged?.Invoke(this, EventArgs.Empty);
            }

            return changed;
        }

        private void Save()
        {
            // The setting holds enum names rather than numbers, so renumbering the enum leaves
            // saved choices valid.
            var columns = new StringCollection();
            m_selectedColumns.ForEach(column => columns.Add(column.ToString()));

            m_settings.SelectedSetupsColumns = columns;

            m_settings.Save();
        }
    }
}

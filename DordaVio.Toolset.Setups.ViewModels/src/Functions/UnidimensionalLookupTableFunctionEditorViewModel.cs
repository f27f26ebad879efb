/*
 * View model for editing a single-input lookup table function. It exposes the function, add and
 * remove entry commands, and column headers built from the input and output names and units.
 * OnRefresh rebuilds the headers and the equation text: the constructor calls it once, and the
 * overridable hook can call it again. Paste writes a block of clipboard cells into the site and
 * value columns under one undo token, appending entries as it runs past the last row.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Setups.ViewModels.Properties;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class UnidimensionalLookupTableFunctionEditorViewModel : MathFunctionViewModelBase
    {
        /// <summary>
        /// The suppression covers the call to the overridable OnRefresh at the end of the
        /// constructor.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public UnidimensionalLookupTableFunctionEditorViewModel(UnidimensionalLookupTableFunction function)
            : base(function)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            this.Function = function;
            // IsExecuteDisabled is read from IsReadOnly only once, here at construction.
            this.RemoveEntry = new ParameterCommand<UnidimensionalLookupTableEntry>(OnRemoveEntry)
            {
                IsExecuteDisabled = this.IsReadOnly
            };
            this.AddEntry = new ParameterlessCommand(OnAddEntry)
            {
                IsExecuteDisabled = this.IsReadOnly
            };

            OnRefresh();
        }

        /// <summary>
        /// Cached event args let the header setters raise PropertyChanged without allocating a new
        /// args object each time.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_siteColumnHeaderPropertyChangedEventArgs = new PropertyChangedEventArgs("SiteColumnHeader");
        private static readonly PropertyChangedEventArgs s_valueColumnHeaderPropertyChangedEventArgs = new PropertyChangedEventArgs("ValueColumnHeader");

        private string m_valueColumnHeader;
        private string m_siteColumnHeader;

        public UnidimensionalLookupTableFunction Function
        {
            get;
            private set;
        }

        public ParameterlessCommand AddEntry
        {
            get;
            private set;
        }

        public ParameterCommand<UnidimensionalLookupTableEntry> RemoveEntry
        {
            get;
            private set;
        }

        public string ValueColumnHeader
        {
            get
            {
                return this.m_valueColumnHeader;
            }
            private set
            {
                // PropertyChanged is raised only when the text actually differs, so refreshing
                // with an unchanged header stays silent.
                if (this.m_valueColumnHeader != value)
                {
                    this.m_valueColumnHeader = value;
                    this.OnPropertyChanged(s_valueColumnHeaderPropertyChangedEventArgs);
                }
            }
        }

        public string SiteColumnHeader
        {
            get
            {
                return this.m_siteColumnHeader;
            }
            private set
            {
                if (this.m_siteColumnHeader != value)
                {
                    this.m_siteColumnHeader = value;
                    this.OnPropertyChanged(s_siteColumnHeaderPropertyChangedEventArgs);
                }
            }
        }

        private void OnRemoveEntry(UnidimensionalLookupTableEntry entry)
        {
            this.Function.Entries.Remove(entry);
        }

        private void OnAddEntry()
        {
            UnidimensionalLookupTableEntryCollection entries = this.Function.Entries;

            // The new site is one more than the site of the last entry, or 0.0 for an empty table;
            // for example, a last site of 2.5 gives 3.5. Paste also uses this method to extend the
            // table.
            double newSite = entries.Any() ? entries.Last().Site + 1.0 : 0.0;
            entries.Add(newSite);
        }

        /// <summary>
        /// Both column headers are rebuilt before the equation text.
        /// </summary>
        protected override void OnRefresh()
        {
            UpdateSiteColumnHeader();
            UpdateValueColumnHeader();

            UpdateEquation();
        }

        private void UpdateSiteColumnHeader()
        {
            string unitText = GetUnitText(this.InputQuantity, this.InputUnit);
            // This produces text like "Speed [km/h]" for an input named Speed whose unit text is
            // km/h.
            SiteColumnHeader = string.Format(CultureInfo.CurrentCulture, "{0} [{1}]", this.InputName, unitText);
        }

        private void UpdateValueColumnHeader()
        {
            string unitText = GetUnitText(this.Output.Quantity, this.OutputUnit);
            ValueColumnHeader = string.Format(CultureInfo.CurrentCulture, "{0} [{1}]", this.Output.Name, unitText);
        }

        private void UpdateEquation()
        {
            this.Equation = this.Output.Name + " = f([x])";
        }

        /// <summary>
        /// clipboardData holds one string array per pasted row. Column 0 maps to Site and column 1
        /// to OutputValue, and any cells beyond column 1 are dropped. Pasting throws
        /// InvalidOperationException when the table is read-only.
        /// </summary>
        internal void Paste(Collection<string[]> clipboardData, int startRowIndex, int startColumnIndex)
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("This table is read-only");
            }

            // All cell writes and appended rows go under one undo token, so a single undo reverts
            // the whole paste.
            using (UndoRedoToken undoToken = this.Function.Setup.GetUndoToken(Resources.UndoToken_PasteCells))
            {
                int primaryIndex = 0;
                int rowIndex = startRowIndex;

                for (; primaryIndex < clipboardData.Count; primaryIndex++)
                {
                    // When the paste reaches one past the last entry, a new entry is appended
                    // before writing to it, so the table grows one row per extra clipboard row.
                    if (rowIndex == this.Function.Entries.Count)
                    {
                        OnAddEntry();
                    }

                    UnidimensionalLookupTableEntry entry = this.Function.Entries.ElementAt(rowIndex);

                    int secondaryIndex = 0;
                    int lookUpIndex = clipboardData[primaryIndex].Length;
                    // Each row stops at column 1 or at its last cell. For example, with
                    // startColumnIndex 1 and a row of ["5", "7"], only "5" is written, to
                    // OutputValue.
                    for (int columnIndex = startColumnIndex; columnIndex < 2 && secondaryIndex < lookUpIndex; columnIndex++, secondaryIndex++)
                    {
                        double cellContent;

                        // The parse uses the current culture. Text that does not parse becomes NaN
                        // instead of ending the paste.
                        if (!double.TryParse(clipboardData[primaryIndex][secondaryIndex], out cellContent))
                        {
                            cellContent = double.NaN;
                        }

                        if (columnIndex == 0)
                        {
                            entry.Site = cellContent;
                        }
                        else
                        {
                            entry.OutputValue = cellContent;
                        }
                    }

                    rowIndex++;
                }
            }
        }
    }
}

/*
 * Pastes clipboard text into a lookup table grid as numbers: text that parses as a Double is
 * pasted as that value, anything else as null.
 */
namespace DordaVio.Toolset.Setups.ViewModels.LookupTables {

    using System;
    using DordaVio.Toolset.Controls;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LookupTablePasteableDataGrid : PasteableDataGrid {

        protected override Object OnFormatClipboardCellValue(String cellValue) {
            Double convertedCellValue;
            if (Double.TryParse(cellValue, out convertedCellValue)) {
                return convertedCellValue;
            }
            return null;
        }

        protected override void OnPasteFormattedValue(Object formattedValue, Int32 displayRowIndex, Int32 displayColumnIndex) {
            // The top-left cell is skipped while the first item is null.
            if (displayRowIndex == 0 && displayColumnIndex == 0 && Items[0] == null) {
                return;
            }
            base.OnPasteFormattedValue(formattedValue, displayRowIndex, displayColumnIndex);
        }

    }

}

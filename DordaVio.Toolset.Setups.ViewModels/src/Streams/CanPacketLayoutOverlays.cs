using System;
using System.Globalization;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// A header of the packet layout grid: a byte number (rows) or a bit number (columns); the corner has none.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class HeaderViewModel
    {
        public HeaderViewModel()
        {
        }

        public HeaderViewModel(int number)
        {
            Number = number;
        }

        public int? Number { get; private set; }

        public override string ToString()
        {
            return Number.HasValue ? Number.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        }
    }

    /// <summary>
    /// A bit of the packet layout grid, showing the bit's number; bits past the packet's length are not valid.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class CellViewModel
    {
        public CellViewModel(int row, int column, string content, bool isValid)
        {
            Row = row;
            Column = column;
            Content = content;
            IsValid = isValid;
        }

        public int Row { get; private set; }

        public int Column { get; private set; }

        public string Content { get; private set; }

        public bool IsValid { get; private set; }

        public override string ToString()
        {
            return Content;
        }
    }
}

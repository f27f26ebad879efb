namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Exposes a column in the list of columns.
    /// </summary>
    public interface ISetupsColumnViewModel
    {
        /// <summary>
        /// True if this is a column that cannot be removed. Otherwise false.
        /// </summary>
        bool IsFixed { get; }

        /// <summary>
        /// The column
        /// </summary>
        SetupsDataGridColumn Column { get; }
    }
}

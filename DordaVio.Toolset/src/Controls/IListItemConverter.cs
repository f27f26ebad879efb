namespace DordaVio.Toolset.Controls
{
    /// <summary>
    /// Converts items between a master list and a target list.
    /// </summary>
    public interface IListItemConverter
    {
        /// <summary>
        /// Converts an item of the master list to an item of the target list.
        /// </summary>
        /// <param name="masterListItem">The item of the master list.</param>
        /// <returns>The corresponding item of the target list.</returns>
        object Convert(object masterListItem);

        /// <summary>
        /// Converts an item of the target list back to an item of the master list.
        /// </summary>
        /// <param name="targetListItem">The item of the target list.</param>
        /// <returns>The corresponding item of the master list.</returns>
        object ConvertBack(object targetListItem);
    }
}

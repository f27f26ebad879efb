namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Item that may be fixed, and which also reports whether it can be edited.
    /// </summary>
    public interface ICanBeFixed : IEditable
    {
        /// <summary>
        /// Indicates whether the item is fixed.
        /// </summary>
        bool IsFixed { get; }
    }
}

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that provides string value of the UI facing name.
    /// </summary>
    public interface IHasName
    {
        /// <summary>
        /// Returns the name
        /// </summary>
        string Name { get; }
    }
}

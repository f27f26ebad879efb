namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that reverts the channel to the original value
    /// </summary>
    public interface ISwappable
    {
        /// <summary>
        /// Reverts the channel to the original value
        /// </summary>
        void Swap();
    }
}

/*
 * Exposes a single read-only display name string for an item.
 */
namespace DordaVio.Toolset.Setups.Interfaces
{
    public interface IHasDisplayName
    {
        string DisplayName { get; }
    }
}

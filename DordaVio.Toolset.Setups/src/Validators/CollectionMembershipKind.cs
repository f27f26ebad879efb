/*
 * A collection must contain the value, be empty or contain it, or exclude it.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    public enum CollectionMembershipKind
    {
        CollectionContainsValue,
        CollectionEmptyOrContainsValue,
        CollectionExcludesValue,
    }
}

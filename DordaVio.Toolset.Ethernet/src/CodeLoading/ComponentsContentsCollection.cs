/*
 * Ordered list of Component entries that allows duplicate names, which ComponentsValidator then
 * reports.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System.Collections.ObjectModel;

    public class ComponentsContentsCollection : Collection<Component>
    {
    }
}

/*
 * Two sort directions; the enum's attribute names DevicesResources.
 */
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Devices
{
    [EnumResourceManagerForLabels(typeof(DevicesResources))]
    public enum SortDirection { Ascending, Descending }
}

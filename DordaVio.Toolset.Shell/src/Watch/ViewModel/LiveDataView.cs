
/*
 * Chooses between the Data and Sources views; labels come from WatchResources.
 */
namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    [EnumResourceManagerForLabels(typeof(WatchResources))]
    public enum LiveDataView { Data, Sources }
}

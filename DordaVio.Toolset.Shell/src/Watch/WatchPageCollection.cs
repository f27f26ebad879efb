/*
 * An observable list of watch page view models that adds no members of its own.
 */
namespace DordaVio.Toolset.Shell.Watch
{
    using System.Collections.ObjectModel;
    using ViewModel;

    internal class WatchPageCollection : ObservableCollection<IWatchPageViewModel>
    {
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Shell.Watch
{

    /// <summary>
    ///     Represents a collection of watch channels.
    /// </summary>
    internal interface IWatchChannelCollection : IObservableCollection<WatchChannel>, IList<WatchChannel>, ICollection<WatchChannel>,
        IEnumerable<WatchChannel>, IEnumerable, INotifyCollectionChanged
    {

        /// <summary>
        ///     Gets or sets a value indicating whether this collection is visible.
        /// </summary>
        bool IsVisible { get; set; }

        /// <summary>
        ///     Gets or sets the <see cref="WatchChannel" /> at the specified index.
        /// </summary>
        WatchChannel this[int index] { get; set; }

    }

}

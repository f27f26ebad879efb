namespace DordaVio.Toolset.Shell.Watch
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using DordaVio.Toolset.Shell.Watch.Service;

    /// <summary>
    /// The channels of a live data control. While the control is visible its channels are subscribed to the watch
    /// service of the active device (through the watch section context); each channel is told what the service
    /// reports of it.
    /// </summary>
    internal class WatchChannelCollection : ObservableCollection<WatchChannel>, IWatchChannelCollection, IDisposable
    {
        private readonly WatchSectionContext m_context;
        private bool m_isVisible;
        private bool m_disposed;

        public WatchChannelCollection(WatchSectionContext context)
        {
            m_context = context ?? throw new ArgumentNullException(nameof(context));
            m_context.AvailableChannelsChanged += Context_AvailableChannelsChanged;
        }

        /// <summary>
        /// Gets or sets whether the control is shown; only the channels of a shown control are subscribed.
        /// </summary>
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                if (m_isVisible != value)
                {
                    m_isVisible = value;
                    if (value)
                    {
                        m_context.Subscribe(this.ToList());
                    }
                    else
                    {
                        m_context.Unsubscribe(this.ToList());
                    }
                }
            }
        }

        public void AddRange(IEnumerable<WatchChannel> channels)
        {
            foreach (WatchChannel channel in channels)
            {
                Add(channel);
            }
        }

        /// <summary>
        /// Tells the views to read the whole collection again.
        /// </summary>
        public void RaiseResetCollection()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                IsVisible = false;
                m_context.AvailableChannelsChanged -= Context_AvailableChannelsChanged;
            }
        }

        protected override void InsertItem(int index, WatchChannel item)
        {
            base.InsertItem(index, item);
            UpdateInformation(item);
            if (m_isVisible)
            {
                m_context.Subscribe(new[] { item });
            }
        }

        protected override void RemoveItem(int index)
        {
            WatchChannel item = this[index];
            base.RemoveItem(index);
            if (m_isVisible)
            {
                m_context.Unsubscribe(new[] { item });
            }
        }

        protected override void SetItem(int index, WatchChannel item)
        {
            WatchChannel old = this[index];
            base.SetItem(index, item);
            UpdateInformation(item);
            if (m_isVisible)
            {
                m_context.Unsubscribe(new[] { old });
                m_context.Subscribe(new[] { item });
            }
        }

        protected override void ClearItems()
        {
            List<WatchChannel> removed = this.ToList();
            base.ClearItems();
            if (m_isVisible)
            {
                m_context.Unsubscribe(removed);
            }
        }

        private void UpdateInformation(WatchChannel channel)
        {
            IChannelInformation information = null;
            if (channel.ChannelName != null && m_context.AvailableChannels != null)
            {
                m_context.AvailableChannels.TryGetValue(channel.ChannelName, out information);
            }

            channel.SetChannelInformation(information, m_context.ChannelDatabase);
        }

        private void Context_AvailableChannelsChanged(object sender, EventArgs e)
        {
            foreach (WatchChannel channel in this)
            {
                UpdateInformation(channel);
            }
        }
    }
}

namespace DordaVio.Toolset.Shell.Watch.View
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using DordaVio.Toolset.Shell.Watch.Service;

    /// <summary>
    /// The section's available channels that a list of watch channels does not show yet, as a settings view offers them
    /// (the DataContext of its panel of available channels): made for the list of the view's view model, refreshed as
    /// the list changes, and disposed with the view (the page disposes the settings control it closes).
    /// </summary>
    internal sealed class UnshownWatchChannels : IDisposable
    {
        private readonly FrameworkElement m_panel;
        private IWatchChannelCollection m_shown;
        private AvailableWatchChannels m_available;

        public UnshownWatchChannels(FrameworkElement panel)
        {
            m_panel = panel;
        }

        /// <summary>
        /// Offers the channels that the list given does not show (none for no list).
        /// </summary>
        public void Show(IWatchChannelCollection shown, WatchSectionContext context)
        {
            Dispose();
            if (shown != null)
            {
                m_shown = shown;
                m_available = new AvailableWatchChannels(name => !shown.Any(channel => channel.ChannelName == name), context);
                m_shown.CollectionChanged += Shown_CollectionChanged;
            }

            m_panel.DataContext = m_available;
        }

        public void Dispose()
        {
            if (m_shown != null)
            {
                m_shown.CollectionChanged -= Shown_CollectionChanged;
                m_shown = null;
            }

            m_available?.Dispose();
            m_available = null;
        }

        private void Shown_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            m_available.RefreshNamesView();
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Channels
{
    /// <summary>
    /// The channels page: the channels of the channel database (diagnostic channels only while the diagnostic options
    /// show them, hidden channels only then and on the Qualefen domain, as on the live data page), the details of the
    /// channels the user selects, and commands to save those details, revert the selected channels to their defaults
    /// and remove them.
    /// </summary>
    public sealed class ChannelsViewModel : DisposableNotifyPropertyChangedBase
    {
        private readonly ChannelDatabase m_channelDatabase;
        private readonly DiagnosticOptions m_diagnosticOptions;
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        private IList m_selectedItems;
        private DetailsViewModel m_details;

        public ChannelsViewModel(ChannelDatabase channelDatabase, DiagnosticOptions diagnosticOptions)
        {
            m_channelDatabase = channelDatabase ?? throw new ArgumentNullException(nameof(channelDatabase));
            m_diagnosticOptions = diagnosticOptions ?? throw new ArgumentNullException(nameof(diagnosticOptions));

            m_channelDatabase.Keys.CollectionChanged += ChannelDatabase_Keys_CollectionChanged;
            m_channelDatabase.ChannelsEdited += ChannelDatabase_ChannelsEdited;
            m_diagnosticOptions.ShowDiagnosticResourcesChanged += DiagnosticOptions_ShowDiagnosticResourcesChanged;

            CommandBindings = new List<CommandBinding>
            {
                new CommandBinding(ApplicationCommands.Save, (s, e) => CommitDetails(), (s, e) => e.CanExecute = m_details != null),
                new CommandBinding(ApplicationCommands.Undo, (s, e) => RevertSelected(), (s, e) => e.CanExecute = SelectedIdentifiers.Any()),
                new CommandBinding(ApplicationCommands.Delete, (s, e) => RemoveSelected(), (s, e) => e.CanExecute = SelectedIdentifiers.Any()),
            };
        }

        /// <summary>
        /// Gets whether the shell shows the channels page.
        /// </summary>
        public static bool ShowChannels => true;

        /// <summary>
        /// Gets the channels listed.
        /// </summary>
        public ChannelIdentifierViewModelCollection Channels { get; } = new ChannelIdentifierViewModelCollection();

        /// <summary>
        /// Gets the details of the selected channels; null when none is selected.
        /// </summary>
        public DetailsViewModel Details
        {
            get { return m_details; }
            private set
            {
                if (m_details != value)
                {
                    m_details = value;
                    OnPropertyChanged(nameof(Details));
                }
            }
        }

        /// <summary>
        /// Gets the command bindings the view adds for the page.
        /// </summary>
        public IEnumerable<CommandBinding> CommandBindings { get; }

        private IEnumerable<ChannelIdentifier> SelectedIdentifiers =>
            m_selectedItems?.OfType<ChannelIdentifierViewModel>().Select(vm => vm.ChannelIdentifier).ToList() ?? Enumerable.Empty<ChannelIdentifier>();

        /// <summary>
        /// Follows the selection of the view's list.
        /// </summary>
        public void SubscribeToSelectedItems(IList selectedItems)
        {
            if (m_selectedItems is INotifyCollectionChanged previous)
            {
                previous.CollectionChanged -= SelectedItems_CollectionChanged;
            }

            m_selectedItems = selectedItems;
            if (m_selectedItems is INotifyCollectionChanged current)
            {
                current.CollectionChanged += SelectedItems_CollectionChanged;
            }

            UpdateDetails();
        }

        /// <summary>
        /// Fills the list again from the channel database.
        /// </summary>
        public void FilterCollection()
        {
            Channels.Clear();
            foreach (ChannelIdentifier identifier in m_channelDatabase.GetFilteredIdentifiers(m_diagnosticOptions.ShowDiagnosticResources, ShowHiddenChannels))
            {
                Channels.EnsureExists(identifier);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_channelDatabase.Keys.CollectionChanged -= ChannelDatabase_Keys_CollectionChanged;
                m_channelDatabase.ChannelsEdited -= ChannelDatabase_ChannelsEdited;
                m_diagnosticOptions.ShowDiagnosticResourcesChanged -= DiagnosticOptions_ShowDiagnosticResourcesChanged;
                SubscribeToSelectedItems(null);
            }
        }

        private void CommitDetails()
        {
            m_details?.CommitChangesWherePossible();
        }

        private void RevertSelected()
        {
            m_channelDatabase.RevertToDefault(SelectedIdentifiers);
            UpdateDetails();
        }

        private void RemoveSelected()
        {
            foreach (ChannelIdentifier identifier in SelectedIdentifiers)
            {
                m_channelDatabase.TryRemove(identifier, out _);
            }
        }

        private void UpdateDetails()
        {
            List<ChannelIdentifier> selected = SelectedIdentifiers.ToList();
            Details = selected.Count > 0 ? new DetailsViewModel(selected, m_channelDatabase) : null;
        }

        private bool ShowHiddenChannels => m_diagnosticOptions.ShowDiagnosticResources && QualefenDomain.IsOnQualefenDomain;

        private bool IsListed(ChannelIdentifier identifier)
        {
            return (m_diagnosticOptions.ShowDiagnosticResources || !m_channelDatabase.IsDiagnostic(identifier)) && (ShowHiddenChannels || !m_channelDatabase.IsHidden(identifier));
        }

        /// <summary>
        /// The database reports on the thread that records the channels (the telemetry's, for one): the list changes
        /// on the page's.
        /// </summary>
        private bool OnPageThread(Action handle)
        {
            if (!m_dispatcher.CheckAccess())
            {
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, handle);
                return false;
            }
            return true;
        }

        private void ChannelDatabase_Keys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!OnPageThread(() => ChannelDatabase_Keys_CollectionChanged(sender, e)))
            {
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                FilterCollection();
                return;
            }

            foreach (ChannelIdentifier identifier in e.OldItems?.OfType<ChannelIdentifier>() ?? Enumerable.Empty<ChannelIdentifier>())
            {
                Channels.Remove(identifier);
            }

            foreach (ChannelIdentifier identifier in e.NewItems?.OfType<ChannelIdentifier>() ?? Enumerable.Empty<ChannelIdentifier>())
            {
                if (IsListed(identifier))
                {
                    Channels.EnsureExists(identifier);
                }
            }
        }

        private void ChannelDatabase_ChannelsEdited(object sender, ChannelsEditedEventArgs e)
        {
            if (!OnPageThread(() => ChannelDatabase_ChannelsEdited(sender, e)))
            {
                return;
            }

            // An edit may make a channel diagnostic or hidden (one marked so is first added with the defaults).
            foreach (ChannelIdentifier identifier in e.Identifiers)
            {
                if (IsListed(identifier))
                {
                    Channels.EnsureExists(identifier);
                }
                else
                {
                    Channels.Remove(identifier);
                }
            }

            // Unsaved edits of the details stay unless their channels changed.
            if (SelectedIdentifiers.Intersect(e.Identifiers).Any())
            {
                UpdateDetails();
            }
        }

        private void DiagnosticOptions_ShowDiagnosticResourcesChanged(object sender, EventArgs e)
        {
            FilterCollection();
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateDetails();
        }
    }
}

/*
 * Backs a channel-list settings editor. It keeps two selections: channel names the user picked
 * from the available list, and WatchChannel items picked from the displayed list. It turns them
 * into add, remove, move-up and move-down edits on the channel collection shared with
 * ChannelListViewModel. The view must call SetSelectedAvailableChannels and
 * SetSelectedDisplayedChannels whenever its selections change. When a command acts, it edits the
 * collection in place, refreshes all four commands through UpdateCommands, and then calls
 * ChannelListViewModel.Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// Represents the
    /// <see cref="WatchSettings" />
    /// data being bound to by the user control.
    /// Implements the notification of property changed.
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.ViewModels.NotifyPropertyChangedBase" />
    internal sealed class ChannelListSettingsViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// The four commands are created once in the constructor; their enabled state is driven
        /// only by setting IsExecuteDisabled in UpdateCommands.
        /// </summary>
        private readonly ParameterlessCommand m_moveChannelsDownCommand;
        private readonly ParameterlessCommand m_moveChannelsUpCommand;
        private readonly ParameterlessCommand m_addChannelsCommand;
        private readonly ParameterlessCommand m_removeChannelsCommand;

        private IWatchChannelCollection m_watchChannels;

        private IWatchClient m_selectedChannel;
        /// <summary>
        /// Created once and reused for every SelectedChannel change notification.
        /// </summary>
        private readonly PropertyChangedEventArgs m_selectedChannelChangedEventArgs;

        /// <summary>
        /// Both selections start empty, and the setter methods always replace them with fresh
        /// lists, so they are never null.
        /// </summary>
        private IList<WatchChannel> m_selectedDisplayedChannels = new List<WatchChannel>();
        private IList<string> m_selectedAvailableChannels = new List<string>();

        public ChannelListSettingsViewModel(ChannelListViewModel channelListViewModel)
        {
            m_selectedChannelChangedEventArgs =
                new PropertyChangedEventArgs("SelectedChannel");

            ChannelListViewModel = channelListViewModel;
            // The collection reference is taken once here, so later edits go to the same
            // collection instance that ChannelListViewModel exposed at construction.
            m_watchChannels = ChannelListViewModel.WatchChannels;

            m_addChannelsCommand =
                new ParameterlessCommand(AddChannels);
            m_removeChannelsCommand =
                new ParameterlessCommand(RemoveChannels);
            m_moveChannelsUpCommand =
                new ParameterlessCommand(MoveChannelsUp);
            m_moveChannelsDownCommand =
                new ParameterlessCommand(MoveChannelsDown);

            m_selectedDisplayedChannels = new List<WatchChannel>();
            m_selectedAvailableChannels = new List<string>();

            // Called last, once the selections exist; with both selections empty, add, remove and
            // both moves all start disabled.
            UpdateCommands();
        }

        public IWatchChannelCollection WatchChannels
        {
            get { return m_watchChannels; }
        }

        public IWatchClient SelectedChannel
        {
            get
            {
                return m_selectedChannel;
            }
            set
            {
                // UpdateCommands runs only when Set returns true, so assigning the same channel
                // again does not re-evaluate the commands.
                if (Set(m_selectedChannelChangedEventArgs, ref m_selectedChannel, value))
                {
                    UpdateCommands();
                }
            }
        }

        public ChannelListViewModel ChannelListViewModel { get; private set; }

        public ICommand AddChannelsCommand
        {
            get { return m_addChannelsCommand; }
        }

        private bool CanAddChannels
        {
            get
            {
                return m_selectedAvailableChannels.Any();
            }
        }

        private void AddChannels()
        {
            if (m_selectedAvailableChannels.Any())
            {
                var availableChannels = m_selectedAvailableChannels.ToList();
                foreach (var name in availableChannels)
                {
                    // Names already in the collection are skipped, so selecting an existing
                    // channel adds nothing and never creates a duplicate.
                    if (!m_watchChannels.Any(x => x.ChannelName == name))
                    {
                        // Each new channel takes its Orientation and DisplayMode from the list
                        // view model's current values.
                        m_watchChannels.Add(
                            new WatchChannel()
                            {
                                ChannelName = name,
                                Orientation = ChannelListViewModel.Orientation,
                                DisplayMode = ChannelListViewModel.DisplayMode
                            });
                    }
                }

                UpdateCommands();
                ChannelListViewModel.Save();
            }
        }

        public ICommand RemoveChannelsCommand
        {
            get { return m_removeChannelsCommand; }
        }

        private bool CanRemoveChannels
        {
            get
            {
                return m_selectedDisplayedChannels.Any();
            }
        }

        private void RemoveChannels()
        {
            if (m_selectedDisplayedChannels.Any())
            {
                if (m_selectedDisplayedChannels.Count == 1)
                {
                    var item = m_selectedDisplayedChannels.First();
                    // IndexOf is read before Remove so the freed position can pick the next
                    // selection; a -1 result is clamped to 0 below.
                    int index = m_watchChannels.IndexOf(item);
                    m_watchChannels.Remove(item);

                    index = Math.Max(index, 0);
                    // Example with 4 channels: removing index 1 leaves 3, and 1 <= 2 selects the
                    // former index 2; removing index 3 leaves 3, so the last one (index 2) is
                    // selected; removing the only channel leaves 0, so the selection becomes null.
                    if (index <= m_watchChannels.Count - 1)
                    {
                        SelectedChannel = m_watchChannels[index];
                    }
                    else if (index >= m_watchChannels.Count && m_watchChannels.Count > 0)
                    {
                        SelectedChannel = m_watchChannels[m_watchChannels.Count - 1];
                    }
                    else
                    {
                        SelectedChannel = null;
                    }
                }
                else
                {
                    // A multi-item removal iterates a copy of the selection and leaves
                    // SelectedChannel unchanged.
                    var channelsToRemove = m_selectedDisplayedChannels.ToList();
                    foreach (var item in channelsToRemove)
                    {
                        m_watchChannels.Remove(item);
                    }
                }

                UpdateCommands();
                ChannelListViewModel.Save();
            }
        }

        public ICommand MoveChannelsUpCommand
        {
            get { return m_moveChannelsUpCommand; }
        }

        private bool CanMoveChannelsUp
        {
            get
            {
                bool result = false;
                var item = m_selectedDisplayedChannels.FirstOrDefault();
                if (item != null)
                {
                    // Only the first selected item is checked; because the selection follows
                    // collection order, that item is the topmost one, so a selection already at
                    // index 0 disables the command.
                    result = m_watchChannels.IndexOf(item) > 0;
                }

                return result;
            }
        }

        private void MoveChannelsUp()
        {
            if (!CanMoveChannelsUp)
            {
                return;
            }
            
            // Items are moved top-first in collection order, so neighbours keep their relative
            // order; for example, indices 1 and 2 become 0 and 1.
            foreach (var item in m_selectedDisplayedChannels)
            {
                var index = m_watchChannels.IndexOf(item);
                if (index > 0)
                {                    
                    m_watchChannels.Move(index, index - 1);
                }
            }
            UpdateCommands();
            ChannelListViewModel.Save();
        }

        public ICommand MoveChannelsDownCommand
        {
            get { return m_moveChannelsDownCommand; }
        }

        private bool CanMoveChannelsDown
        {
            get
            {
                bool result = false;
                // The last selected item is the bottom-most one, so a selection touching the end
                // of the collection disables moving down.
                var item = m_selectedDisplayedChannels.LastOrDefault();
                if (item != null)
                {
                    result = m_watchChannels.IndexOf(item) < m_watchChannels.Count - 1;
                }

                return result;
            }
        }

        private void MoveChannelsDown()
        {
            if (!CanMoveChannelsDown)
            {
                return;
            }
            // Moves run bottom-first. For example, with 5 channels and indices 2 and 3 selected,
            // the item at 3 moves to 4 first, then the item at 2 moves to 3, so neither move
            // overtakes the other.
            foreach (var item in m_selectedDisplayedChannels.Reverse())
            {
                var index = m_watchChannels.IndexOf(item);
                if (index < m_watchChannels.Count - 1)
                {
                    m_watchChannels.Move(index, index + 1);
                }
            }
            UpdateCommands();
            ChannelListViewModel.Save();
        }

        public void SetSelectedDisplayedChannels(IList selectedItems)
        {
            // Filtering the collection by the view's items orders the selection by collection
            // position, not by click order, and drops any item not in the collection; the move
            // commands rely on this ordering.
            m_selectedDisplayedChannels = m_watchChannels.Where(selectedItems.Contains).ToList();

            UpdateCommands();
        }

        public void SetSelectedAvailableChannels(IList selectedItems)
        {
            // Cast throws InvalidCastException if the view passes any item that is not a string.
            m_selectedAvailableChannels = selectedItems.Cast<string>().ToList();

            UpdateCommands();
        }

        private void UpdateCommands()
        {
            m_addChannelsCommand.IsExecuteDisabled = !CanAddChannels;

            m_removeChannelsCommand.IsExecuteDisabled = !CanRemoveChannels;

            m_moveChannelsUpCommand.IsExecuteDisabled = !CanMoveChannelsUp;

            m_moveChannelsDownCommand.IsExecuteDisabled = !CanMoveChannelsDown;
        }
    }
}

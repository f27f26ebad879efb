using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{   
    internal sealed class ChartRecorderSettingsViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// At most four channels can be shown in one chart recorder.
        /// </summary>
        private const int s_channelLimit = 4;

        private readonly ParameterlessCommand m_addChannelsCommand;
        private readonly ParameterlessCommand m_removeChannelsCommand;

        private IWatchChannelCollection m_watchChannels;
        private IList<String> m_selectedAvailableChannels = new List<string>();
        private IList<GraphViewModel> m_selectedDisplayedChannels = new List<GraphViewModel>();

        private GraphViewModel m_selectedChannelGraphViewModel;

        private readonly PropertyChangedEventArgs m_selectedChannelGraphSettingsChangedEventArgs;

        /// <summary>
        /// Initialises the ChartRecorderSettingsViewModel.
        /// </summary>
        public ChartRecorderSettingsViewModel(IChartRecorderViewModel chartRecorderViewModel)
        {
            if (chartRecorderViewModel == null)
            {
                throw new ArgumentNullException("chartRecorderViewModel");
            }

            m_selectedChannelGraphSettingsChangedEventArgs = new PropertyChangedEventArgs(nameof(SelectedChannelGraphSettings));

            ChartRecorderViewModel = chartRecorderViewModel;
            ChannelGraphSettings = chartRecorderViewModel.GraphViewModels;
            // The settings edit the chart recorder's own collections, not copies, so every add or
            // remove here changes the recorder directly.
            m_watchChannels = ChartRecorderViewModel.WatchChannels;

            m_addChannelsCommand = new ParameterlessCommand(AddChannels);
            m_removeChannelsCommand = new ParameterlessCommand(RemoveChannels);

            UpdateCommands();
        }

        /// <summary>
        /// Gets the watch channels.
        /// </summary>
        public IWatchChannelCollection WatchChannels
        {
            get { return m_watchChannels; }
        }

        /// <summary>
        /// Get the channel graph settings.
        /// </summary>
        public ObservableCollection<GraphViewModel> ChannelGraphSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets selected graph view model.
        /// </summary>
        public GraphViewModel SelectedChannelGraphSettings
        {
            get
            {
                return m_selectedChannelGraphViewModel;
            }
            set
            {
                if (Set(m_selectedChannelGraphSettingsChangedEventArgs, ref m_selectedChannelGraphViewModel, value))
                {
                    UpdateCommands();
                }
            }
        }

        /// <summary>
        /// Gets the chart recorder view model.
        /// </summary>
        public IChartRecorderViewModel ChartRecorderViewModel { get; private set; }

        /// <summary>
        /// Gets the command to add channels.
        /// </summary>
        public ICommand AddChannelsCommand
        {
            get
            {
                return m_addChannelsCommand;
            }
        }

        /// <summary>
        /// Gets a value indicating whether channels can be added or not.
        /// </summary>
        private Boolean CanAddChannels
        {
            get
            {
                // Counts every selected name, including ones already shown, so adding 2 selected
                // names to 3 shown channels is refused (5 > 4) even when one name is already
                // present.
                return m_selectedAvailableChannels.Any() && !(m_selectedAvailableChannels.Count + m_watchChannels.Count > s_channelLimit);
            }
        }

        /// <summary>
        /// Adds one or more channels.
        /// </summary>
        private void AddChannels()
        {
            if (m_selectedAvailableChannels.Any())
            {
                // Iterates a snapshot so the selection can be replaced while the loop is running.
                foreach (String name in m_selectedAvailableChannels.ToList())
                {
                    // Names already shown are skipped, so channels are never duplicated.
                    if (!m_watchChannels.Any(x => x.ChannelName == name))
                    {
                        m_watchChannels.Add(new WatchChannel
                                            {
                                                ChannelName = name
                                            });
                    }
                }

                UpdateCommands();

                // Saved after every change, so the edit is kept without a separate save step.
                ChartRecorderViewModel.Save();
            }
        }

        /// <summary>
        /// Gets the command to remove channels.
        /// </summary>
        public ICommand RemoveChannelsCommand
        {
            get
            {
                return m_removeChannelsCommand;
            }
        }

        /// <summary>
        /// Gets a value indicating whether channels can be removed.
        /// </summary>
        private Boolean CanRemoveChannels
        {
            get { return m_selectedDisplayedChannels.Any(); }
        }

        /// <summary>
        /// Removes one or more channels.
        /// </summary>
        private void RemoveChannels()
        {
            if (m_selectedDisplayedChannels.Any())
            {
                if (m_selectedDisplayedChannels.Count == 1)
                {
                    // Do the removal of one manually in order to set the next available selected settings.

                    GraphViewModel curDisplayedChannel = m_selectedDisplayedChannels.First();

                    // find the channel by channelName in the WatchChannelCollection and remove it
                    WatchChannel curWatchChannel = GetWatchChannel(curDisplayedChannel.ChannelName);
                    // The index is taken before removal so the next selection stays at the same
                    // position in the list.
                    int previousIndex = m_watchChannels.IndexOf(curWatchChannel);

                    m_watchChannels.Remove(curWatchChannel);

                    // select the first - in case any other items were selected
                    // they will now have the same name and the same settings...
                    if (previousIndex <= m_watchChannels.Count - 1)
                    {
                        WatchChannel wc = m_watchChannels[previousIndex];
                        SelectedChannelGraphSettings = GetChannelGraphSettings(wc.ChannelName);
                    }
                    else if (previousIndex >= m_watchChannels.Count && m_watchChannels.Count > 0)
                    {
                        WatchChannel wc = m_watchChannels[m_watchChannels.Count - 1];
                        SelectedChannelGraphSettings = GetChannelGraphSettings(wc.ChannelName);   
                    }
                    else
                    {
                        SelectedChannelGraphSettings = null;
                    }
                }
                else
                {
                    // Ok, we are removing multiple channels, wysiwyg!
                    foreach (GraphViewModel dispChannel in m_selectedDisplayedChannels.ToList())
                    {
                        // find the channel by channelName in the WatchChannelCollection and remove it
                        foreach (WatchChannel wc in m_watchChannels)
                        {
                            if (wc.ChannelName.Equals(dispChannel.ChannelName))
                            {
                                // The break leaves the loop at once, so the collection is not
                                // enumerated after it has been modified.
                                m_watchChannels.Remove(wc);
                                break;
                            }
                        }
                    }
                }
                UpdateCommands();

                ChartRecorderViewModel.Save();
            }
        }

        /// <summary>
        /// Sets the selected displayed channels.
        /// </summary>
        /// <param name="selectedItems">Contains the selected items from the the ListView.</param>
        public void SetSelectedDisplayedChannels(IList selectedItems)
        {
            List<GraphViewModel> displayedChannelGraphViewModels = new List<GraphViewModel>();
            // sort the selected items in order where they appear in the WatchControlCollection.
            foreach (WatchChannel watchChannel in m_watchChannels)
            {
                foreach (GraphViewModel graphViewModel in selectedItems)
                {
                    if (watchChannel.ChannelName.Equals(graphViewModel.ChannelName))
                    {
                        displayedChannelGraphViewModels.Add(graphViewModel);
                        break;
                    }
                }
            }
            m_selectedDisplayedChannels = displayedChannelGraphViewModels;
            
            UpdateCommands();
        }

        /// <summary>
        /// Sets the selected available channels.
        /// </summary>
        /// <param name="selectedItems">Contains the selected items from the the ListView.</param>
        public void SetSelectedAvailableChannels(IList selectedItems)
        {
            // Every selected item must be a string; any other item makes Cast throw.
            m_selectedAvailableChannels = selectedItems.Cast<string>().ToList();

            UpdateCommands();
        }

        /// <summary>
        /// Updates commands.
        /// </summary>
        private void UpdateCommands()
        {
            // Called after every selection or collection change so the buttons follow the current
            // state.
            m_addChannelsCommand.IsExecuteDisabled = !CanAddChannels;
            m_removeChannelsCommand.IsExecuteDisabled = !CanRemoveChannels;
        }


        /// <summary>
        /// Gets the WatchChannel for the channelName
        /// </summary>
        /// <param name="channelName">name of the channel</param>
        private WatchChannel GetWatchChannel(string channelName)
        {
            // Returns null when no channel has that name.
            WatchChannel curWatchChannel = null;
            foreach (WatchChannel wc in m_watchChannels)
            {
                if (wc.ChannelName.Equals(channelName))
                {
                    curWatchChannel = wc;
                    break;
                }
            }
            return curWatchChannel;
        }

        /// <summary>
        /// Gets the GraphViewModel for the channelName
        /// </summary>
        /// <param name="channelName">name of the channel.</param>
        private GraphViewModel GetChannelGraphSettings(string channelName)
        {
            GraphViewModel graphSettings = null;
            foreach (GraphViewModel gvm in ChannelGraphSettings)
            {
                if (gvm.ChannelName.Equals(channelName))
                {
                    graphSettings = gvm;
                    break;
                }
            }
            return graphSettings;
        }
    }
}

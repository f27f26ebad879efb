/*
 * Lets the watch settings load a track map from a .pxt file or clear it. Both actions work only by
 * replacing the shared instance held by TrackMapDataFactory. The view model listens to the
 * factory's InstanceChanged event and rereads that instance through UpdateTrackMap, so
 * TrackMapData and the Clear command follow any replacement. Dispose must be called to remove the
 * handler from the factory event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DordaVio.Toolset.ViewModels;
using System.ComponentModel;
using Microsoft.Win32;
using DordaVio.Toolset.TrackMaps;
using DordaVio.Toolset.Shell.Properties;
using Xceed.Wpf.Toolkit;
using System.Windows;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    public class WatchSettingsViewModel : DisposableNotifyPropertyChangedBase
    {
        private TrackMapData m_trackMapData;

        public WatchSettingsViewModel()
        {          
            TrackMapDataFactory.InstanceChanged += TrackMapDataFactory_TrackMapDataChanged;
            LoadTrackMapCommand = new ParameterlessCommand(ExecuteLoadTrackMapCommand);
            ClearTrackMapCommand = new ParameterlessCommand(ExecuteClearTrackMapCommand);
            // Must run after both commands are created, because UpdateTrackMap writes to
            // ClearTrackMapCommand.
            UpdateTrackMap();
        }
 
        protected override void Dispose(bool disposing)
        {
            // The handler is removed only on an explicit Dispose; the factory event keeps this
            // object reachable until then.
            if (disposing)
            {
                TrackMapDataFactory.InstanceChanged -= TrackMapDataFactory_TrackMapDataChanged;
            }
        }

        public ParameterlessCommand LoadTrackMapCommand { get; set; }

        public ParameterlessCommand ClearTrackMapCommand { get; set; }

        public TrackMapData TrackMapData
        {
            get { return m_trackMapData; }
            set { Set(new PropertyChangedEventArgs("TrackMapData"), ref m_trackMapData, value); }
        }

        private void ExecuteLoadTrackMapCommand()
        {
            var dialog = new OpenFileDialog
            {
                Filter = string.Format(CultureInfo.DefaultThreadCurrentCulture,"{0}|*.pxt", Resources.WatchSettingsTrackMapFileFilter)
            };

            {
                // ShowDialog returns a nullable bool; a cancelled or null result becomes false and
                // nothing is loaded.
                if (!dialog.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                try
                {
                    ITrackMap trackMap = ToolboxMapParser.Parse(dialog.FileName);
                    var trackMapData = (trackMap == null) ? null : TrackMapData.FromTrackMap(trackMap);

                    // A file that parses to nothing, or to an empty map, only shows a warning and
                    // leaves the current shared map unchanged.
                    if (trackMapData == null || trackMapData.IsEmpty)
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                            Resources.WatchSettingsTrackMapFileEmpty,
                            ApplicationDetails.FullApplicationTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                        return;
                    }

                    // TrackMapData is not assigned here; this object picks up the new value only
                    // when UpdateTrackMap runs.
                    TrackMapDataFactory.ReplaceInstance(trackMapData);
                }
                catch (NotSupportedException ex)
                {
                    var message = string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.WatchSettingsErrorLoadingTrackMap,
                        ex.Message);
                    MessageBox.Show(Application.Current.MainWindow,
                        message,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (InvalidOperationException ex)
                {
                    var message = string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.WatchSettingsErrorLoadingTrackMap,
                        ex.Message);
                    MessageBox.Show(Application.Current.MainWindow,
                        message,
                        ApplicationDetails.FullApplicationTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void ExecuteClearTrackMapCommand()
        {
            // Passing null clears the shared map; UpdateTrackMap then sees null and disables this
            // command.
            TrackMapDataFactory.ReplaceInstance(null);
        }

        private void TrackMapDataFactory_TrackMapDataChanged(object sender, EventArgs e)
        {
            UpdateTrackMap();
        }

        private void UpdateTrackMap()
        {
            TrackMapData = TrackMapDataFactory.Instance;
            // Clearing is offered only when a non-empty map is loaded.
            ClearTrackMapCommand.IsExecuteDisabled = TrackMapData == null || TrackMapData.IsEmpty;
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Shell.Watch.ViewModel;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Watch.View
{
    public partial class WatchPageView : UserControl
    {
        private IWatchPageViewModel _watchPageViewModel;

        /// <summary>
        /// Creates a new watch page view.
        /// </summary>
        public WatchPageView()
        {
            InitializeComponent();

            // The view model is only known once the data context arrives, so the layout is rebuilt
            // from it on every change, including when it is cleared.
            DataContextChanged += WatchPageView_DataContextChanged;
        }

        /// <summary>
        /// Handles the data context changed event for the watch page view model. 
        /// </summary>
        private void WatchPageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext != null)
            {
                // The data context must implement IWatchPageViewModel; any other non-null value
                // throws here.
                _watchPageViewModel = (IWatchPageViewModel)DataContext;

                if (_watchPageViewModel.DockingManager != m_dockingManager)
                {
                    // Make sure the view model has a reference to the docking manager.

                    _watchPageViewModel.DockingManager = m_dockingManager;
                }
            }
            else
            {
                _watchPageViewModel = null;
            }

            // Runs for the null case too, so a cleared data context leaves an empty layout with
            // all handlers detached.
            UpdateControls();
        }

        /// <summary>
        /// Handles the add channel list button click event.
        /// </summary>
        private void AddChannelListClick(object sender, RoutedEventArgs e)
        {
            ChannelListViewModel channelListViewModel = new ChannelListViewModel(_watchPageViewModel.WatchSectionContext, _watchPageViewModel);
            CreateControlAndAddToLayout(channelListViewModel);
        }

        /// <summary>
        /// Handles the add map control button click event.
        /// </summary>
        private void AddMapControlClick(object sender, RoutedEventArgs e)
        {
            MapControlViewModel mapControlViewModel = new MapControlViewModel(_watchPageViewModel.WatchSectionContext, _watchPageViewModel);
            CreateControlAndAddToLayout(mapControlViewModel);
        }

        /// <summary>
        /// Handles the add tabular outing report button click event.
        /// </summary>
        private void AddTabularOutingReportClick(object sender, RoutedEventArgs e)
        {
            TabularOutingReportViewModel tabularOutingReportViewModel = new TabularOutingReportViewModel(_watchPageViewModel.WatchSectionContext, _watchPageViewModel);
            CreateControlAndAddToLayout(tabularOutingReportViewModel);
        }

        /// <summary>
        /// Handles the add chart recorder button click event.
        /// </summary>
        private void AddChartRecorderClick(object sender, RoutedEventArgs e)
        {
            ChartRecorderViewModel chartRecorderViewModel = new ChartRecorderViewModel(_watchPageViewModel.WatchSectionContext, _watchPageViewModel);
            CreateControlAndAddToLayout(chartRecorderViewModel);
        }

        /// <summary>
        /// Removes all controls from the layout and adds them from the view model. 
        /// </summary>
        private void UpdateControls()
        {
            // Detaches handlers and clears the root panel before rebuilding, so no anchorable
            // keeps a handler into a view model that is no longer shown.
            UnhookControls();

            if (_watchPageViewModel != null)
            {
                List<Control> controlsToAdd = new List<Control>();

                foreach (IWatchControlViewModel wc in _watchPageViewModel.WatchControls)
                {
                    controlsToAdd.Add(wc.CreateControl());
                }

                if (controlsToAdd.Any())
                {
                    if (_watchPageViewModel.ConfigurationLayout != null)
                    {
                        // Anchorables in the saved layout are matched to controls by ContentId,
                        // which AddControlToLayout copies from each view model.
                        var anchorables = _watchPageViewModel.ConfigurationLayout.Descendents().OfType<LayoutAnchorable>();

                        // Now add back any of the saved watch points to the layout.

                        IEnumerable<LayoutAnchorable> controlsInLayout =
                            anchorables.Where(la => !string.IsNullOrWhiteSpace(la.ContentId) && _watchPageViewModel.WatchControls.Any(wc => wc.ContentId == la.ContentId));

                        // An anchorable whose ContentId matches more than one control makes
                        // SingleOrDefault throw; ContentIds are expected to be unique per view
                        // model.
                        foreach (LayoutAnchorable anchorableToAdd in controlsInLayout)
                        {
                            anchorableToAdd.Content = controlsToAdd.SingleOrDefault(view => ((IWatchControlViewModel)view.DataContext).ContentId == anchorableToAdd.ContentId);
                        }

                        // Saved anchorables with no matching view model are hidden; the list is
                        // built first because the query is re-evaluated lazily while Hide changes
                        // the layout.
                        foreach (LayoutAnchorable anchorable in anchorables.Except(controlsInLayout).ToList())
                        {
                            anchorable.Hide();
                        }

                        // The saved layout is assigned only after its anchorables have content, so
                        // the docking manager never shows a matched anchorable without its
                        // control.
                        m_dockingManager.Layout = _watchPageViewModel.ConfigurationLayout;

                        // Controls that have no place in the saved layout are docked as new
                        // panels, for example a control added after the layout was saved.
                        foreach (Control wc in controlsToAdd.Where(view => !anchorables.Any(la => la.ContentId == ((IWatchControlViewModel)view.DataContext).ContentId)))
                        {
                            AddControlToLayout(wc);
                        }
                    }
                    else
                    {
                        foreach (Control control in controlsToAdd)
                        {
                            AddControlToLayout(control);
                        }
                    }

                    // Only reached when at least one control exists; with no controls the freshly
                    // cleared layout gets no handlers.
                    HookupControls();
                }
            }
        }

        /// <summary>
        /// Hookup to the anchorables in the layout.
        /// </summary>
        private void HookupControls()
        {
            foreach (LayoutAnchorable anchorable in m_dockingManager.Layout.Descendents().OfType<LayoutAnchorable>())
            {
                anchorable.Hiding += anchorable_Hiding;

                IWatchControlViewModel watchControlViewModel = GetViewModel(anchorable);
                if (watchControlViewModel != null)
                {
                    watchControlViewModel.NameChanged += watchControlViewModel_NameChanged;

                    // Make sure the title of the anchorable is correct.

                    anchorable.Title = watchControlViewModel.Name;
                }
            }
        }

        /// <summary>
        /// Unhook from the anchorables in the layout.
        /// </summary>
        private void UnhookControls()
        {
            foreach (LayoutAnchorable anchorable in m_dockingManager.Layout.Descendents().OfType<LayoutAnchorable>())
            {
                anchorable.Hiding -= anchorable_Hiding;

                IWatchControlViewModel watchControlViewModel = GetViewModel(anchorable);
                if (watchControlViewModel != null)
                {
                    watchControlViewModel.NameChanged -= watchControlViewModel_NameChanged;
                }
            }

            // Clearing only the root panel's children keeps the layout object itself, so later
            // Descendents walks still work.
            m_dockingManager.Layout.RootPanel.Children.Clear();
        }

        /// <summary>
        /// Creates a LayoutAnchorable with the passed in control and adds it to the layout.
        /// </summary>
        /// <param name="watchControlViewModel">The watch control view model.</param>
        private void CreateControlAndAddToLayout(IWatchControlViewModel watchControlViewModel)
        {
            //  Add the control to the layout.
            var control = watchControlViewModel.CreateControl();
            var anchorable = AddControlToLayout(control);

            //  Hookup the events from the view model.
            watchControlViewModel.NameChanged += watchControlViewModel_NameChanged;
            // The new anchorable gets its own hook here because HookupControls only runs during a
            // full rebuild.
            anchorable.Hiding += anchorable_Hiding;

            //  Add the watch control to the view model.
            _watchPageViewModel.AddWatchControl(watchControlViewModel);
        }

        /// <summary>
        /// Creates a layout anchorable for the control and adds it to the layout.
        /// </summary>
        /// <param name="control">The control.</param>
        private LayoutAnchorable AddControlToLayout(Control control)
        {
            // The control has a watch control view model as its data context. The layout anchorable will use the content id
            // from the view model. That way, we'll be able to match anchorables with controls when loading/saving layout/controls.
            var watchControlViewModel = (IWatchControlViewModel)control.DataContext;
            
            // CanAutoHide is off, so a panel is either docked or closed, and closing always goes
            // through the Hiding handler.
            var anchorable = new LayoutAnchorable
            {
                Content = control,
                CanAutoHide = false,
                Title = watchControlViewModel.Name,
                ContentId = watchControlViewModel.ContentId
            };

            //  Add it to the layout.
            anchorable.AddToLayout(m_dockingManager, AnchorableShowStrategy.Most | AnchorableShowStrategy.Right);

            return anchorable;
        }

        /// <summary>
        /// Handles the name changed event of a watch control view model.
        /// </summary>
        private void watchControlViewModel_NameChanged(object sender, EventArgs e)
        {
            // Look for the view model and update the layout anchorable.

            IWatchControlViewModel viewModel = (IWatchControlViewModel)sender;

            // The view model is matched by reference through the control's data context, not by
            // ContentId.
            foreach(LayoutAnchorable anchorable in m_dockingManager.Layout.Descendents().OfType<LayoutAnchorable>())
            {
                Control curControl = anchorable.Content as Control;
                if (curControl != null && curControl.DataContext == viewModel)
                {
                    // This is the one. Update the title and bail.

                    anchorable.Title = viewModel.Name;
                    break;
                }
            }
        }

        /// <summary>
        /// Handles the anchorable hiding event.
        /// </summary>
        private void anchorable_Hiding(object sender, CancelEventArgs e)
        {
            LayoutAnchorable anchorable = sender as LayoutAnchorable;
            if (anchorable != null)
            {
                // Unhooked first so the handler runs once per anchorable even if Hiding is raised
                // again while it is being removed.
                anchorable.Hiding -= anchorable_Hiding;

                IWatchControlViewModel watchControlViewModel = GetViewModel(anchorable);
                if (watchControlViewModel != null)
                {
                    // Ok, we are now locked and loaded, the control is going to be removed from the layout!
                    _watchPageViewModel.RemoveWatchControl(watchControlViewModel);
                    watchControlViewModel.NameChanged -= watchControlViewModel_NameChanged;
                }

                // We need to call back the dispatcher to remove the anchorable, otherwise we end up with an invalid layout - for some reason... :)
                Dispatcher.BeginInvoke((Action)(() => m_dockingManager.Layout.RemoveChild(anchorable)));
            }
        }

        /// <summary>
        /// Gets the view model for an anchorable.
        /// </summary>
        /// <param name="anchorable">The anchorable.</param>
        /// <returns>The view model used by the anchorable or null if it cannot be found.</returns>
        private static IWatchControlViewModel GetViewModel(LayoutAnchorable anchorable)
        {
            if (anchorable == null)
            {
                throw new ArgumentNullException("anchorable");
            }

            // Only the concrete WatchControlViewModel is recognised; content whose data context
            // implements the interface in some other way yields null.
            WatchControlViewModel viewModel = null;

            Control control = anchorable.Content as Control;
            if (control != null)
            {
                viewModel = control.DataContext as WatchControlViewModel;
            }

            return viewModel;
        }
    }
}

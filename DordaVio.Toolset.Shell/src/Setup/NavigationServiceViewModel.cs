using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents the view model for the top-level navigation view.
    /// </summary>
    /// <remarks>
    /// <para>This view model performs the same function that the V5 MDI frame does in creating new views and hosting them.</para>
    /// </remarks>
    public class NavigationServiceViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        /// This is the command by which history items are navigated to
        /// </summary>
        public static readonly RoutedUICommand NavigateToHistoryItemCommand = new RoutedUICommand();

        /// <summary>
        /// <see cref="PropertyChangedEventArgs"/> used to notify property changes for the <see cref="Title"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_titlePropertyChangedEventArgs = new PropertyChangedEventArgs("Title");

        /// <summary>
        /// <see cref="PropertyChangedEventArgs"/> used to notify property changes for the <see cref="TitleVisibility"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_titleVisibilityPropertyChangedEventArgs = new PropertyChangedEventArgs("TitleVisibility");

        /// <summary>
        /// <see cref="PropertyChangedEventArgs"/> used to notify property changes for the <see cref="Address"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_addressPropertyChangedEventArgs = new PropertyChangedEventArgs("Address");

        /// <summary>
        /// <see cref="PropertyChangedEventArgs"/> used to notify property changes for the <see cref="PrimaryView"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_primaryViewPropertyChangedEventArgs = new PropertyChangedEventArgs("PrimaryView");

        /// <summary>
        /// Used to compare <see cref="SetupNodeSummaryViewModel"/>s by <see cref="SetupNode"/> name.
        /// </summary>
        private sealed class SetupNodeSummaryViewModelComparer : IComparer
        {
            /// <summary>
            /// Compare <see cref="SetupNodeSummaryViewModel" /> by the name of their <see cref="SetupNode" />, using a
            /// natural string comparison, with the root folder always placed first. If either comparand is not a
            /// <see cref="SetupNodeSummaryViewModel"/>, they are treated as equal.
            /// </summary>
            /// <param name="x">The first <see cref="SetupNodeSummaryViewModel" /> comparand.</param>
            /// <param name="y">The second <see cref="SetupNodeSummaryViewModel" /> comparand.</param>
            /// <returns>
            /// Less than zero: <paramref name="x" /> is less than <paramref name="y" />. Zero: <paramref name="x" /> is equal to
            /// <paramref name="y" />. Greater than zero: <paramref name="x" /> is greater than <paramref name="y" />.
            /// </returns>
            public int Compare(object x, object y)
            {
                // Zero is the answer whenever either argument is not a SetupNodeSummaryViewModel,
                // so such items keep no defined order among the rest.
                int result = 0;

                SetupNodeSummaryViewModel xNode = x as SetupNodeSummaryViewModel;
                SetupNodeSummaryViewModel yNode = y as SetupNodeSummaryViewModel;

                if (xNode != null && yNode != null)
                {
                    // Always put the root folder at the top of the list, so
                    // the user has a quick way to get back to it.
                    if (xNode.Node is RootFolder)
                    {
                        // Two root folders compare equal here rather than by name, so the comparer
                        // stays consistent if more than one root ever appears.
                        if (!(yNode.Node is RootFolder))
                        {
                            result = -1;
                        }
                    }

                    else if (yNode.Node is RootFolder)
                    {
                        result = 1;
                    }

                    else
                    {
                        // Natural comparison puts names with embedded numbers in numeric order,
                        // for example "Page 2" before "Page 10", where ordinal order would put
                        // "Page 10" first.
                        result = NaturalStringComparer.Instance.Compare(xNode.Node.Name, yNode.Node.Name);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Exposes the currently enabled breadcrumb trail that may be navigated
        /// </summary>
        public JournalEntryViewModelCollection Journal { get { return m_journal; } }

        /// <summary>
        /// Exposes the <see cref="ICommand"/> used to navigate to the next history item
        /// </summary>
        public ICommand NavigateForwardCommand { get { return m_navigateForwardCommand; } }

        /// <summary>
        /// Exposes the <see cref="ICommand"/> used to navigate to the previous history item
        /// </summary>
        public ICommand NavigateBackwardCommand { get { return m_navigateBackwardCommand; } }

        /// <summary>
        /// Exposes the collection of nodes in the setup that should be shown in the navigation pane (the favorites)
        /// </summary>
        public IEnumerable<SetupNodeSummaryViewModel> Nodes { get { return m_nodes; } }

        /// <summary>
        /// Gets the address of the current view being displayed.
        /// </summary>
        public string Address
        {
            get
            {
                return m_address;
            }
            private set
            {
                if (m_address != value)
                {
                    m_address = value;
                    OnPropertyChanged(s_addressPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the current view that is displaying the primary navigatable object.
        /// </summary>
        public FrameworkElement PrimaryView
        {
            get
            {
                return m_primaryView;
            }
            private set
            {
                if (m_primaryView != value)
                {
                    // The outgoing view is disposed before the field is replaced, so whatever it
                    // holds is released even though no caller disposes it separately.
                    if (m_primaryView != null)
                    {
                        (m_primaryView as IDisposable)?.Dispose();
                    }

                    m_primaryView = value;
                    OnPropertyChanged(s_primaryViewPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the title of the current view being displayed.
        /// </summary>
        public string Title
        {
            get
            {
                return m_title;
            }
            private set
            {
                if (m_title != value)
                {
                    m_title = value;
                    OnPropertyChanged(s_titlePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the title should be shown above the primary view.
        /// </summary>
        public Visibility TitleVisibility
        {
            get
            {
                return m_titleVisibility;
            }
            private set
            {
                if (m_titleVisibility != value)
                {
                    m_titleVisibility = value;
                    OnPropertyChanged(s_titleVisibilityPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Exposes the command bindings for this instance
        /// </summary>
        public IEnumerable<CommandBinding> CommandBindings { get { return m_commandBindings; } }

        /// <summary>
        /// Exposes the NavigationService provided by the setup
        /// </summary>
        public NavigationService NavigationService { get { return m_navigationService; } }

        /// <summary>
        /// Holds the title to display for the current view
        /// </summary>
        private string m_title;

        /// <summary>
        /// Holds a value indicating whether the title is visible
        /// </summary>
        private Visibility m_titleVisibility;

        /// <summary>
        /// Holds the URI for the current view being displayed.
        /// </summary>
        private string m_address;

        /// <summary>
        /// Holds the view that is hosting the primary instance.
        /// </summary>
        private FrameworkElement m_primaryView;

        /// <summary>
        /// Holds a reference to the NavigationService provided as a constructor parameter
        /// </summary>
        private readonly NavigationService m_navigationService;

        /// <summary>
        /// Holds a reference to the setup passed in as a constructor parameter to the view model.
        /// </summary>
        private Setups.Setup m_setup;

        /// <summary>
        /// Storage backing-field for the <see cref="Nodes"/> property
        /// </summary>
        private readonly List<SetupNodeSummaryViewModel> m_nodes;

        /// <summary>
        /// A view on the <see cref="Nodes"/> list that performs sorting
        /// </summary>
        private readonly ListCollectionView m_nodesView;

        /// <summary>
        /// Storage backing-field for the <see cref="NavigateForwardCommand"/> property
        /// </summary>
        private readonly ParameterlessCommand m_navigateForwardCommand;

        /// <summary>
        /// Storage backing-field for the <see cref="Journal"/> property
        /// </summary>
        private readonly JournalEntryViewModelCollection m_journal;

        /// <summary>
        /// Storage backing-field for the <see cref="NavigateBackwardCommand"/> property
        /// </summary>
        private readonly ParameterlessCommand m_navigateBackwardCommand;

        /// <summary>
        /// Storage backing-field for the <see cref="CommandBindings"/> property
        /// </summary>
        private IEnumerable<CommandBinding> m_commandBindings;

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationServiceViewModel"/> class
        /// </summary>
        public NavigationServiceViewModel(NavigationService service, Setups.Setup setup)
        {
            //
            // Parameter validation
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            //
            // Initialization
            m_navigationService = service;
            m_setup = setup;

            //
            // Setup node list and list view initialization
            m_nodes = m_setup.SetupNodes.Select(node => new SetupNodeSummaryViewModel(node, m_navigationService)).ToList();
            // The default view is shared by every binding to m_nodes, so the sort and filter set
            // below apply wherever this list is bound.
            m_nodesView = (ListCollectionView)CollectionViewSource.GetDefaultView(m_nodes);
            m_nodesView.CustomSort = new SetupNodeSummaryViewModelComparer();
            // The pane shows favourites whose visibility allows manual display, plus the root
            // folder always. The cast is not null-checked, so the list must hold only
            // SetupNodeSummaryViewModel items.
            m_nodesView.Filter = obj =>
                {
                    SetupNodeSummaryViewModel node = obj as SetupNodeSummaryViewModel;
                    return (IsNodeVisible(node) && node.Node.IsFavorite) || node.Node is RootFolder;
                };

            // Visibility changes arrive from the setup nodes themselves, so the view has to be
            // refreshed by hand. These handlers are removed in Dispose.
            foreach (var node in m_setup.SetupNodes)
            {
                node.VisibilityChanged += node_VisibilityChanged;
            }

            // The divider goes on the root folder only when at least one favourite exists. First
            // throws if the setup has favourites but no root folder.
            if (m_nodes.Any(n => n.Node.IsFavorite))
            {
                m_nodes.First(n => n.Node is RootFolder).IsFavoritesDivider = true;
            }

            m_commandBindings = new List<CommandBinding>() 
            {
                 new CommandBinding(NavigateToHistoryItemCommand, new ExecutedRoutedEventHandler(NavigateToHistoryItemCommand_Executed))
            };

            //
            // Expose the navigation history
            m_journal = new JournalEntryViewModelCollection(m_navigationService.Journal);

            //
            // Command initialization
            m_navigateBackwardCommand = new ParameterlessCommand(OnNavigateBackward);
            m_navigateForwardCommand = new ParameterlessCommand(OnNavigateForward);

            //
            // Hook up event handles
            m_navigationService.Journal.CurrentChanged += Journal_CurrentChanged;
            m_navigationService.CurrentElementChanged += m_navigationService_CurrentElementChanged;
            m_navigationService.CurrentViewModelChanged += m_navigationService_CurrentViewModelChanged;

            //
            // Navigate to the root folder to show the initial system view
            SetupNodeSummaryViewModel firstVM = m_nodes.FirstOrDefault(vm => vm.Node is RootFolder);
            // Navigating to the root raises the change events that fill in the title, commands,
            // address and view. Without a root, those updates must run directly or the properties
            // stay unset.
            if (firstVM != null)
            {
                m_navigationService.NavigateTo(firstVM.Node);
            }
            else
            {
                UpdateTitle();
                UpdateNavigateForwardAndBackwardCommands();
                UpdateAddress();
                UpdatePrimaryView();
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to
        /// release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhook event handlers
                foreach (var node in m_setup.SetupNodes)
                {
                    node.VisibilityChanged -= node_VisibilityChanged;
                }

                m_navigationService.Journal.CurrentChanged -= Journal_CurrentChanged;
                m_navigationService.CurrentElementChanged -= m_navigationService_CurrentElementChanged;
                m_navigationService.CurrentViewModelChanged -= m_navigationService_CurrentViewModelChanged;

                // Free view models collected
                foreach (var node in m_nodes)
                {
                    node.Dispose();
                }

                m_nodes.Clear();

                // PrimaryView is disposed here and the setter does not dispose it again, because
                // its own check is skipped once the value is already null.
                if (PrimaryView != null)
                {
                    (PrimaryView as IDisposable)?.Dispose();

                    PrimaryView = null;
                }

                m_commandBindings = null;
                // The setup reference is dropped only after its nodes have been unhooked above,
                // since that unhooking needs m_setup.
                m_setup = null;
            }
        }

        /// <summary>
        /// Indicates whether a node is visible based on its visibility (looks at nothing else)
        /// </summary>
        /// <param name="vm"></param>
        /// <returns>True if the node's visibility setting indicates it is visible</returns>
        private static bool IsNodeVisible(SetupNodeSummaryViewModel vm)
        {
            // Every setting but Hidden counts as visible. Any value outside the enum throws
            // rather than hiding the node silently.
            switch (vm.Node.Visibility)
            {
                case SetupNodeVisibility.Editable:
                case SetupNodeVisibility.ReadOnly:
                case SetupNodeVisibility.Locked:
                    return true;
                case SetupNodeVisibility.Hidden:
                    return false;
                default:
                    throw new UnexpectedEnumValueException("Visibility", (int)vm.Node.Visibility, typeof(SetupNodeVisibility));
            }
        }

        /// <summary>
        /// Called to navigate backward by one history point
        /// </summary>
        private void OnNavigateBackward()
        {
            // The caller must keep the position at 1 or above. The backward command is disabled at
            // position 0 to guarantee this.
            m_navigationService.NavigateToJournalPosition(m_navigationService.Journal.CurrentPosition - 1);
        }

        /// <summary>
        /// Called to navigate forward by one history point
        /// </summary>
        private void OnNavigateForward()
        {
            m_navigationService.NavigateToJournalPosition(m_navigationService.Journal.CurrentPosition + 1);
        }

        /// <summary>
        /// Responsible for commanded navigation to a specific history item
        /// </summary>
        private void NavigateToHistoryItemCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a JournalEntryViewModel, or the cast throws.
            JournalEntryViewModel journalEntry = (JournalEntryViewModel)e.Parameter;
            m_navigationService.NavigateTo(journalEntry.Entry);
        }

        /// <summary>
        /// Called to update the state of the navigate forward and back commands
        /// </summary>
        private void UpdateNavigateForwardAndBackwardCommands()
        {
            int currentPosition = m_navigationService.Journal.CurrentPosition;
            int journalCount = m_navigationService.Journal.Count;

            // At position 0 there is nowhere to go back to. Forward is disabled only at the last
            // entry, so with an empty journal, a count of 0 and a position of -1 both commands are
            // disabled.
            m_navigateBackwardCommand.IsExecuteDisabled = currentPosition < 1;
            m_navigateForwardCommand.IsExecuteDisabled = currentPosition == journalCount - 1;
        }

        /// <summary>
        /// Called to update the title of the current view
        /// </summary>
        private void UpdateTitle()
        {
            var currentJournalEntry = m_navigationService.Journal.CurrentItem;
            Title = currentJournalEntry != null ? currentJournalEntry.Label : string.Empty;
        }

        /// <summary>
        /// Called to update the address based on the currently navigated-to element
        /// </summary>
        private void UpdateAddress()
        {
            var setupElement = m_navigationService.CurrentElement;
            Address = setupElement != null ? setupElement.Uri : string.Empty;
        }

        /// <summary>
        /// Called to get update the CurrentView object.
        /// </summary>
        private void UpdatePrimaryView()
        {
            // Get the updated view from the navigation service and host it in the window.
            object viewModel = m_navigationService.CurrentViewModel;
            // The view returned is used without a null check, so a default view must exist for
            // every current view model.
            FrameworkElement view = NavigationService.GetDefaultView(viewModel);

            // Views marked with NoAutoTitleAttribute draw their own heading, so the shell title is
            // collapsed for them.
            TitleVisibility = view.GetType().GetCustomAttributes(typeof(NoAutoTitleAttribute), true).Length != 0 ? Visibility.Collapsed : Visibility.Visible;

            (PrimaryView as IDisposable)?.Dispose();

            // Views that do not handle their own scrolling are wrapped in a vertical ScrollViewer.
            // In that case the wrapper, not the view, becomes PrimaryView and receives the
            // DataContext.
            if (view.GetType().GetCustomAttributes(typeof(HandlesScrollingAttribute), true).Length == 0)
            {
                ScrollViewer scroller = new ScrollViewer() { Content = view, DataContext = viewModel, VerticalScrollBarVisibility = ScrollBarVisibility.Visible };
                PrimaryView = scroller;
            }
            else
            {
                view.DataContext = viewModel;
                PrimaryView = view;
            }
        }

        /// <summary>
        /// Called when the journal's current item changes in order to update certain properties
        /// </summary>
        private void Journal_CurrentChanged(object sender, EventArgs e)
        {
            UpdateTitle();
            UpdateNavigateForwardAndBackwardCommands();
        }

        /// <summary>
        /// Called when the navigation service's current view changes to update the view.
        /// </summary>
        void m_navigationService_CurrentViewModelChanged(object sender, EventArgs e)
        {
            UpdatePrimaryView();
        }

        /// <summary>
        /// Called when the navigation service's current element changes to update the address.
        /// </summary>
        void m_navigationService_CurrentElementChanged(object sender, EventArgs e)
        {
            UpdateAddress();
        }

        /// <summary>
        /// Called when the visibility of a node in the setup changes so the navigation pane can update
        /// </summary>
        private void node_VisibilityChanged(object sender, EventArgs e)
        {
            // Refresh reapplies the filter and sort, so a node whose visibility changes appears in
            // or drops out of the favourites pane.
            m_nodesView.Refresh();
        }
    }
}

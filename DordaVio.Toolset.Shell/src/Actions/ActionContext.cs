/*
 * Wraps one metadata action for the shell's actions view. The action's view model and view are
 * built lazily on the first read of View, and an app-bar icon brush is loaded from the assembly
 * that registered it. The action's visibility is mapped to WPF Visibility, and its
 * VisibilityChanged event is forwarded as a PropertyChanged for Visibility so bindings follow it.
 * CleanUpView drops the cached view, so the next read of View rebuilds both view and view model.
 * Dispose unhooks and disposes the action and the view model.
 */
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Actions.ViewModels;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Qualefen.UI;
using Qualefen.Infrastructure;

namespace DordaVio.Toolset.Shell.Actions
{
    public sealed class ActionContext : DisposableNotifyPropertyChangedBase
    {
        private Visibility m_titleVisibility;
        private object m_actionViewModel;
        private FrameworkElement m_actionView;
        private DrawingBrush m_appBarIcon;

        private readonly Type m_viewModelType;
        private readonly ActionsViewerViewModel m_actionsViewerViewModel;
        /// <summary>
        /// The first DefaultViewAttribute declared directly on the view model type, since inherit
        /// is false; null when there is none.
        /// </summary>
        private readonly DefaultViewAttribute m_defaultViewAttribute;
        private readonly AssemblyCustomAttributeInfo m_appBarIconLocationInfo;
        /// <summary>
        /// Shared by every instance, because these arguments carry only the property name.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_visibilityChangedEventArgs = new PropertyChangedEventArgs(nameof(Visibility));

        public ActionContext(MetadataAction action, Type viewModelType, AssemblyCustomAttributeInfo registerAppBarLocationInfo, ActionsViewerViewModel actionsViewerViewModel)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (viewModelType == null)
            {
                throw new ArgumentNullException(nameof(viewModelType));
            }

            if (registerAppBarLocationInfo == null)
            {
                throw new ArgumentNullException(nameof(registerAppBarLocationInfo));
            }

            Action = action;
            Action.VisibilityChanged += Action_VisibilityChanged;
            m_viewModelType = viewModelType;
            m_actionsViewerViewModel = actionsViewerViewModel;
            m_defaultViewAttribute = viewModelType.GetCustomAttributes(typeof(DefaultViewAttribute), false)
                .OfType<DefaultViewAttribute>().FirstOrDefault();
            // Collapsed only when a default view exists and its view type, or a base of it,
            // carries NoAutoTitleAttribute; with no default view the title stays Visible.
            TitleVisibility = m_defaultViewAttribute?.ViewType.GetCustomAttributes(typeof(NoAutoTitleAttribute), true).Any() == true
                ? Visibility.Collapsed : Visibility.Visible;
            m_appBarIconLocationInfo = registerAppBarLocationInfo;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null check lets a second call to Dispose pass without touching the released
                // action.
                if (Action != null)
                {
                    Action.VisibilityChanged -= Action_VisibilityChanged;
                    Action.Dispose();
                    Action = null;
                }
                (m_actionViewModel as IDisposable)?.Dispose();
                m_actionView = null;
                m_actionViewModel = null;
                m_appBarIcon = null;
            }
        }
        public MetadataAction Action { get; private set; }
        /// <summary>
        /// Gets the name of the action: that of its type, which actions are known and navigated to by.
        /// </summary>
        public string Name => Action.GetType().Name;
        public Visibility TitleVisibility
        {
            get
            {
                return m_titleVisibility;
            }
            private set
            {
                Set(new PropertyChangedEventArgs(nameof(TitleVisibility)), ref m_titleVisibility, value);
            }
        }
        public Visibility Visibility
        {
            get
            {
                // Only Hidden collapses the action; every other ActionVisibility value shows it.
                return Action.Visibility == ActionVisibility.Hidden ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        private void Action_VisibilityChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_visibilityChangedEventArgs);
        }
        public IActionViewModel ActionViewModel
        {
            get
            {
                // Null until View has been read, or when the view model type doesn't implement
                // IActionViewModel.
                return m_actionViewModel as IActionViewModel;
            }
        }
        public DrawingBrush AppBarIconBrush
        {
            get
            {
                // Built once and cached; Dispose clears the cache.
                if (m_appBarIcon == null)
                {
                    if (m_appBarIconLocationInfo == null)
                    {
                        m_appBarIcon = new DrawingBrush();
                    }
                    else
                    {
                        var appBarIconLocation = (RegisterAppBarIconLocationAttribute)m_appBarIconLocationInfo.Attribute;
                        var resourceSource = new Uri(string.Format(CultureInfo.InvariantCulture, "/{0};Component/{1}",
                            m_appBarIconLocationInfo.Assembly.GetName().Name, appBarIconLocation.IconLocation), UriKind.Relative);
                        // A null IconName counts as empty, and a name of only spaces becomes empty
                        // after Trim, so in both cases the whole file is loaded as the brush.
                        var iconName = (appBarIconLocation.IconName ?? string.Empty).Trim();
                        if (string.IsNullOrEmpty(iconName))
                        {
                            // No icon name but we can still load the XAML file directly
                            m_appBarIcon = (DrawingBrush)Application.LoadComponent(resourceSource);
                        }
                        else
                        {
                            // Load just the brush resource
                            ResourceDictionary actionResources = new ResourceDictionary
                            {
                                Source = resourceSource
                            };
                            // A missing key, or a resource that isn't a DrawingBrush, gives an
                            // empty brush instead of null.
                            m_appBarIcon = actionResources[iconName] as DrawingBrush ?? new DrawingBrush();
                        }
                    }
                }

                return m_appBarIcon;
            }
        }
        public FrameworkElement View
        {
            get
            {
                // Rebuilt whenever the cached view is null: on the first read and after each
                // CleanUpView.
                if (m_actionView == null)
                {
                    // The old view model belonged to the dropped view, so it is disposed before a
                    // new one replaces it.
                    if (m_actionViewModel != null)
                    {
                        (m_actionViewModel as IDisposable)?.Dispose();
                    }
                    // The view model type needs a public constructor that takes the action as its
                    // only argument; otherwise Activator throws.
                    m_actionViewModel = Activator.CreateInstance(m_viewModelType, Action);
                    if (m_actionViewModel is IActionViewModel actionViewModel)
                    {
                        actionViewModel.IsActionsTabSelected = true;
                    }
                    if (m_actionViewModel is ISupportsActionNavigation navigatableActionViewModel)
                    {
                        navigatableActionViewModel.ActionNavigator = m_actionsViewerViewModel;
                    }
                    // DataContext is assigned only after the tab flag and navigator are set, so
                    // the new view binds to a fully set up model.
                    m_actionView = m_defaultViewAttribute.CreateView();
                    m_actionView.DataContext = m_actionViewModel;
                }
                return m_actionView;
            }
        }
        internal void CleanUpView()
        {
            // Only the view is dropped here; the view model stays until the next read of View
            // disposes and replaces it, or until Dispose runs.
            m_actionView = null;
        }
    }
}

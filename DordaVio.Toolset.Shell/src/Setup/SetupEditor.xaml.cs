using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for SetupEditor.xaml
    /// </summary>
    public partial class SetupEditor : UserControl
    {
        private SetupEditorViewModel m_setupEditorViewModel;
        private IInputElement m_lastFocusedElement;

        internal SetupEditor()
        {
            InitializeComponent();

            // After the update this event handler seems required to collapse
            // the application bar when a user clicks elsewhere on the canvas.
            RootLayout.PreviewMouseDown += RootLayout_PreviewMouseDown;
        }
        
        /// <summary>
        /// Collapses the bar on any press outside it. A hit test that finds nothing inside
        /// ApplicationBar means the press landed elsewhere in RootLayout. Preview routing runs this
        /// before child controls can handle the press.
        /// </summary>
        private void RootLayout_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var visibleElement = VisualTreeHelper.HitTest(ApplicationBar, e.GetPosition(ApplicationBar));
            if (visibleElement == null)
            {
                ExpandCollapseToggleButton.IsChecked = false;
            }
        }

        /// <summary>
        /// When focus leaves to nothing, the focused element is remembered and then cleared in this
        /// focus scope. OnPreviewGotKeyboardFocus restores it once.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            base.OnLostKeyboardFocus(e);

            // Detect when tool loses total focus to main window.
            if (e.NewFocus == null)
            {
                m_lastFocusedElement = FocusManager.GetFocusedElement(this);
                FocusManager.SetFocusedElement(this, null);
            }
        }

        /// <summary>
        /// Restores the remembered element before the base handler runs, then forgets it so later
        /// focus changes are not overridden.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Restore user's focus element on main window reactivation.
            if (m_lastFocusedElement != null)
            {
                FocusManager.SetFocusedElement(this, m_lastFocusedElement);
                m_lastFocusedElement = null;
            }

            base.OnPreviewGotKeyboardFocus(e);
        }

        /// <summary>
        /// Only the first data context is taken. Later changes are ignored, so command bindings and
        /// the AutoHideChanged handler are added just once.
        /// </summary>
        private void SetupEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only update the setup editor if it is null, there is an issue
            // with how the setup document creates its own UI elements, causing
            // the data context to change when deactivated and reactivated.
            if (m_setupEditorViewModel == null)
            {
                // Throws if the new data context is not a SetupEditorViewModel. A null data
                // context would fail on the next line.
                m_setupEditorViewModel = (SetupEditorViewModel)e.NewValue;

                // Forwards command bindings to view model
                this.CommandBindings.Add(m_setupEditorViewModel.NavigateToElementBinding);
                foreach (var binding in m_setupEditorViewModel.NavigationServiceViewModel.CommandBindings)
                {
                    this.CommandBindings.Add(binding);
                }

                // Docking runs before the AutoHideChanged handler is attached, so toggling
                // auto-hide here does not write the setting back.
                if (Settings.Default.IsErrorAndResourcePanelDocked || Settings.Default.ShowVersionControl)
                {
                    DockPanel();
                }

                m_setupEditorViewModel.SideMenuViewModel.AutoHideChanged += (menu, args) =>
                {
                    // A docked panel is stored as not auto-hidden, and the setting is saved on
                    // every change.
                    Settings.Default.IsErrorAndResourcePanelDocked = !m_setupEditorViewModel.SideMenuViewModel.AutoHide;
                    Settings.Default.Save();
                };
            }
        }
        
        /// <summary>
        /// Handles both Checked and Unchecked. A null IsChecked counts as collapsed, which gives
        /// the fixed width of 50 from the XAML.
        /// </summary>
        private void ToggleExpandCollapse(object sender, RoutedEventArgs e)
        {
            ApplicationBarColumn.Width = ExpandCollapseToggleButton.IsChecked == true
                ? GridLength.Auto
                : new GridLength(50);
        }

        /// <summary>
        /// The bar's button style routes every button click here, so choosing an action collapses
        /// the bar.
        /// </summary>
        private void ApplicationBarButton_Click(object sender, RoutedEventArgs e)
        {
            ExpandCollapseToggleButton.IsChecked = false;
        }

        /// <summary>
        /// Sets the panels visibility to docked
        /// </summary>
        private void DockPanel()
        {
            // ShowVersionControl acts as a one-shot request. It selects the version control item,
            // then is reset and saved so the next editor does not reopen it.
            if (Settings.Default.ShowVersionControl)
            {
                m_setupEditorViewModel.SideMenuViewModel.SelectItemCommand.Execute(m_setupEditorViewModel.VersionControlViewModel);
                Settings.Default.ShowVersionControl = false;
                Settings.Default.Save();
            }

            // The toggle is only run while auto-hide is on, since running it again would undock
            // the panel.
            if (m_setupEditorViewModel.SideMenuViewModel.AutoHide)
            {
                m_setupEditorViewModel.SideMenuViewModel.ToggleAutoHideCommand.Execute(null);
            }
        }

    }
}

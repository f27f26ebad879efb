using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

// used for lazy loading of setup sections
//
// do not use integrated lazy loading loading as this is initiated by Docking Manager when it loads
namespace DordaVio.Toolset.Shell.Setup
{
    public partial class SetupSection : UserControl
    {
        private SetupSectionViewModel m_setupSection;
        private bool m_loadRequested = false;

        public SetupSection()
        {
            InitializeComponent();

            Loaded += SetupSection_Loaded;
            IsVisibleChanged += SetupSection_IsVisibleChanged;
        }

        private void SetupSection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A data context set while the loaded control was hidden is loaded once it is shown.
            if (IsLoaded && IsVisible && !m_loadRequested)
            {
                Load();
            }
        }

        private void SetupSection_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire while hidden, so loading waits until the control is visible and has
            // not yet been requested.
            if (IsVisible && !m_loadRequested)
            {
                Load();
            }

        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Bindings from the previous view model are dropped so commands never target an old
            // DataContext.
            CommandBindings.Clear();
            if (e.NewValue is SetupSectionViewModel setupSection)
            {
                m_setupSection = setupSection;
                CommandBindings.AddRange(m_setupSection.CommandBindings);
            }

            // Reset
            m_loadRequested = false;

            if (IsVisible)
            {
                Load();
            }
           
        }

        private void Load()
        {
            // Queued at Background priority so presenting runs after layout and input, not inside
            // the event that triggered it.
            Dispatcher.BeginInvoke(new Action(() => 
                {
                    // DataContext is read when the queued work runs, so a change in between
                    // presents the newer view model.
                    if (DataContext is SetupSectionViewModel setupSection)
                    {
                        setupSection.Present();
                    }

                    Diagnostics.Log.Add(Diagnostics.Severity.Verbose, "SetupSection", "Loaded setup section");
                }), DispatcherPriority.Background);

            m_loadRequested = true;
        }
    }
}

/*
 * Hosts a ConfigureRluViewModel in a WPF window. The view model asks the window to close through
 * its CloseRequest event, and each close attempt is cancelled while the view model's CanClose is
 * false. Dispose unhooks the event and clears the binding, after which closing is no longer gated.
 */
namespace DordaVio.Toolset.Shell.Offload
{
    using System;

    /// <summary>
    /// Interaction logic for ConfigureRluWindow.xaml
    /// </summary>
    public partial class ConfigureRluWindow : System.Windows.Window, IDisposable
    {
        private ConfigureRluViewModel m_vm;

        public ConfigureRluWindow(ConfigureRluViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }
            DataContext = viewModel;
            InitializeComponent();
            m_vm = viewModel;
            // The view model holds a reference to this window through this subscription until
            // Dispose removes it.
            m_vm.CloseRequest += m_vm_CloseRequest;
        }   

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Later Dispose calls do nothing because m_vm is null after the first.
            if (disposing && m_vm != null)
            {
                m_vm.CloseRequest -= m_vm_CloseRequest;
                m_vm = null;
                DataContext = null;
            }
        }

        private void m_vm_CloseRequest(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            if (m_vm != null)
            {
                // Cancelling keeps the window open, and base.OnClosing still runs so Closing
                // handlers see the cancelled flag.
                if (!m_vm.CanClose)
                {
                    e.Cancel = true;
                }
            }
            base.OnClosing(e);
        }       
    }
}

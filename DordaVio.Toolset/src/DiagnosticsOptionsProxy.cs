using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Runs actions when diagnostic options change, for code in a metadata application domain: the options live in
    /// the shell's domain and call back through this object, which is marshalled by reference. Dispose stops the
    /// calls.
    /// </summary>
    public sealed class DiagnosticsOptionsProxy : MarshalByRefObject, IDisposable
    {
        private readonly IDiagnosticOptions m_options;
        private readonly Action m_onShowDiagnosticResourcesChanged;
        private readonly Action m_onShowDebugChannelsChanged;
        private bool m_disposed;

        public DiagnosticsOptionsProxy(IDiagnosticOptions options, Action onShowDiagnosticResourcesChanged)
            : this(options, onShowDiagnosticResourcesChanged, null)
        {
        }

        public DiagnosticsOptionsProxy(IDiagnosticOptions options, Action onShowDiagnosticResourcesChanged, Action onShowDebugChannelsChanged)
        {
            m_options = options ?? throw new ArgumentNullException(nameof(options));
            m_onShowDiagnosticResourcesChanged = onShowDiagnosticResourcesChanged;
            m_onShowDebugChannelsChanged = onShowDebugChannelsChanged;

            if (m_onShowDiagnosticResourcesChanged != null)
                m_options.ShowDiagnosticResourcesChanged += Options_ShowDiagnosticResourcesChanged;
            if (m_onShowDebugChannelsChanged != null)
                m_options.ShowDebugChannelsChanged += Options_ShowDebugChannelsChanged;
        }

        /// <summary>
        /// The proxy lives until it is disposed: it is never disconnected by a lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            if (m_disposed)
                return;

            m_disposed = true;
            if (m_onShowDiagnosticResourcesChanged != null)
                m_options.ShowDiagnosticResourcesChanged -= Options_ShowDiagnosticResourcesChanged;
            if (m_onShowDebugChannelsChanged != null)
                m_options.ShowDebugChannelsChanged -= Options_ShowDebugChannelsChanged;
        }

        private void Options_ShowDiagnosticResourcesChanged(object sender, EventArgs e)
        {
            m_onShowDiagnosticResourcesChanged();
        }

        private void Options_ShowDebugChannelsChanged(object sender, EventArgs e)
        {
            m_onShowDebugChannelsChanged();
        }
    }
}

using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.GlobalSettings.Diagnostics
{
    /// <summary>
    /// Edits local copies of the diagnostic options and writes them to DiagnosticOptions only on Apply.
    /// </summary>
    public sealed class DiagnosticSettingsViewModel : SettingsViewModelBase
    {
        private readonly DiagnosticOptions m_diagnosticOptions;
        private bool m_showDiagnosticResources;
        private bool m_showDebugChannels;
        private bool m_showTestCompilationButton;

        public DiagnosticSettingsViewModel(DiagnosticOptions diagnosticOptions)
            : base(GlobalSettingsResources.DiagnosticSettingsDisplayName)
        {
            m_diagnosticOptions = diagnosticOptions ?? throw new ArgumentNullException(nameof(diagnosticOptions));
            Reset();
        }

        public bool ShowDiagnosticResources
        {
            get { return m_showDiagnosticResources; }
            set
            {
                if (m_showDiagnosticResources != value)
                {
                    m_showDiagnosticResources = value;
                    HasUnsavedChanges = true;
                    OnPropertyChanged(nameof(ShowDiagnosticResources));
                }
            }
        }

        public bool ShowDebugChannels
        {
            get { return m_showDebugChannels; }
            set
            {
                if (m_showDebugChannels != value)
                {
                    m_showDebugChannels = value;
                    HasUnsavedChanges = true;
                    OnPropertyChanged(nameof(ShowDebugChannels));
                }
            }
        }

        public bool ShowTestCompilationButton
        {
            get { return m_showTestCompilationButton; }
            set
            {
                if (m_showTestCompilationButton != value)
                {
                    m_showTestCompilationButton = value;
                    HasUnsavedChanges = true;
                    OnPropertyChanged(nameof(ShowTestCompilationButton));
                }
            }
        }

        protected override FrameworkElement CreateSettingsView()
        {
            return new DiagnosticSettingsView { DataContext = this };
        }

        public override void Apply()
        {
            if (HasUnsavedChanges && CanApply)
            {
                m_diagnosticOptions.ShowDiagnosticResources = m_showDiagnosticResources;
                m_diagnosticOptions.ShowDebugChannels = m_showDebugChannels;
                m_diagnosticOptions.ShowTestCompilationButton = m_showTestCompilationButton;
                m_diagnosticOptions.Save();
                HasUnsavedChanges = false;
            }
        }

        public override void Reset()
        {
            ShowDiagnosticResources = m_diagnosticOptions.ShowDiagnosticResources;
            ShowDebugChannels = m_diagnosticOptions.ShowDebugChannels;
            ShowTestCompilationButton = m_diagnosticOptions.ShowTestCompilationButton;
            HasUnsavedChanges = false;
        }
    }
}

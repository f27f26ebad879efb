/*
 * Edits the clock-synchronization option from ConnectionOptions on a settings page. The
 * constructor calls Reset to copy the stored value in, and each edit marks the page as unsaved.
 * Apply writes the value back and saves it, and Reset discards the edit.
 */
using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.GlobalSettings.Connection
{
    public sealed class ConnectionSettingsViewModel : SettingsViewModelBase
    {
        private readonly ConnectionOptions m_connectionOptions;
        private          bool              m_synchronizePCAndDeviceClocks;

        public ConnectionSettingsViewModel(ConnectionOptions connectionOptions)
            : base(ConnectionSettingsResources.ConnectionSettingsDisplayName)
        {
            if (connectionOptions == null)
            {
                throw new ArgumentNullException("connectionOptions");
            }
            m_connectionOptions = connectionOptions;

            Reset();
        }

        public bool SynchronizePCAndDeviceClocks
        {
            get { return m_synchronizePCAndDeviceClocks; }
            set
            {
                if(m_synchronizePCAndDeviceClocks != value)
                {
                    m_synchronizePCAndDeviceClocks = value;
                    // Any real change marks the page unsaved, which makes Apply do its work.
                    HasUnsavedChanges   = true;
                    OnPropertyChanged("SynchronizePCAndDeviceClocks");
                }
            }
        }

        protected override FrameworkElement CreateSettingsView()
        {
            return new ConnectionSettingsView() { DataContext = this };
        }

        public override void Apply()
        {
            // Apply does nothing unless there is an edit and the base class allows applying.
            if(HasUnsavedChanges && CanApply)
            {
                m_connectionOptions.SynchronizePCAndDeviceClocks     = m_synchronizePCAndDeviceClocks;
                m_connectionOptions.Save();
                HasUnsavedChanges = false;
            }
        }

        public override void Reset()
        {
            // The setter marks the page unsaved when the value differs, so the flag is cleared
            // after the copy.
            SynchronizePCAndDeviceClocks      = m_connectionOptions.SynchronizePCAndDeviceClocks;
            HasUnsavedChanges = false;
        }
    }
}

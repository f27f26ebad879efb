using System;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.GlobalSettings.Setup
{
    /// <summary>
    /// Edits local copies of the setup options (and of the metadata option to update metadata automatically) and
    /// writes them only on Apply. The interval of automatic saves is edited in whole minutes, from 1 to a day.
    /// </summary>
    public sealed class SetupSettingsViewModel : SettingsViewModelBase
    {
        private const int s_maximumAutoSaveIntervalMinutes = 24 * 60;

        private readonly SetupOptions m_setupOptions;
        private readonly MetadataOptions m_metadataOptions;
        private bool m_reopenSetups;
        private bool m_canUpdateParameters;
        private bool m_autoSaveAtFixedIntervals;
        private int m_autoSaveIntervalMinutes;
        private bool m_automaticallyUpdateMetadata;

        public SetupSettingsViewModel(SetupOptions setupOptions, MetadataOptions metadataOptions)
            : base(GlobalSettingsResources.SetupSettingsDisplayName)
        {
            m_setupOptions = setupOptions ?? throw new ArgumentNullException(nameof(setupOptions));
            m_metadataOptions = metadataOptions ?? throw new ArgumentNullException(nameof(metadataOptions));
            Reset();
        }

        public bool ReopenSetups
        {
            get { return m_reopenSetups; }
            set { SetValue(ref m_reopenSetups, value, nameof(ReopenSetups)); }
        }

        public bool CanUpdateParameters
        {
            get { return m_canUpdateParameters; }
            set { SetValue(ref m_canUpdateParameters, value, nameof(CanUpdateParameters)); }
        }

        public bool AutoSaveAtFixedIntervals
        {
            get { return m_autoSaveAtFixedIntervals; }
            set { SetValue(ref m_autoSaveAtFixedIntervals, value, nameof(AutoSaveAtFixedIntervals)); }
        }

        public int AutoSaveIntervalMinutes
        {
            get { return m_autoSaveIntervalMinutes; }
            set
            {
                if (SetValue(ref m_autoSaveIntervalMinutes, value, nameof(AutoSaveIntervalMinutes)))
                {
                    ValidationResults[nameof(AutoSaveIntervalMinutes)] = value >= 1 && value <= s_maximumAutoSaveIntervalMinutes
                        ? ValidationResult.ValidResult
                        : new ValidationResult(false, string.Format(GlobalSettingsResources.Error_InvalidAutoSaveInterval, s_maximumAutoSaveIntervalMinutes));
                    CanApply = ValidationResults[nameof(AutoSaveIntervalMinutes)].IsValid;
                }
            }
        }

        public bool AutomaticallyUpdateMetadata
        {
            get { return m_automaticallyUpdateMetadata; }
            set { SetValue(ref m_automaticallyUpdateMetadata, value, nameof(AutomaticallyUpdateMetadata)); }
        }

        protected override FrameworkElement CreateSettingsView()
        {
            return new SetupSettingsView { DataContext = this };
        }

        public override void Apply()
        {
            if (HasUnsavedChanges && CanApply)
            {
                m_setupOptions.ReopenSetups = m_reopenSetups;
                m_setupOptions.CanUpdateParameters = m_canUpdateParameters;
                m_setupOptions.AutoSaveAtFixedIntervals = m_autoSaveAtFixedIntervals;
                m_setupOptions.AutoSaveInterval = TimeSpan.FromMinutes(m_autoSaveIntervalMinutes);
                m_setupOptions.Save();
                m_metadataOptions.AutomaticallyUpdateMetadata = m_automaticallyUpdateMetadata;
                HasUnsavedChanges = false;
            }
        }

        public override void Reset()
        {
            ReopenSetups = m_setupOptions.ReopenSetups;
            CanUpdateParameters = m_setupOptions.CanUpdateParameters;
            AutoSaveAtFixedIntervals = m_setupOptions.AutoSaveAtFixedIntervals;
            AutoSaveIntervalMinutes = (int)Math.Round(m_setupOptions.AutoSaveInterval.TotalMinutes);
            AutomaticallyUpdateMetadata = m_metadataOptions.AutomaticallyUpdateMetadata;
            HasUnsavedChanges = false;
        }

        private bool SetValue<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            HasUnsavedChanges = true;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

/*
 * View model for one group of validation results, headed by Name and keyed by Severity. Whether
 * the group is expanded is kept in user settings rather than in each instance. Critical and Error
 * share one setting, while Warning and Informational each have their own. As a result, every group
 * of the same severity opens the same way, and the choice is kept across runs.
 */
using System;
using System.ComponentModel;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Properties;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ValidationResultGroupViewModel : NotifyPropertyChangedBase
    {
        private ValidationSeverity m_severity;
        private bool m_isExpanded;
        private string m_name;

        public ValidationResultGroupViewModel(ValidationSeverity severity)
        {
            m_severity = severity;
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                if(m_name != value)
                {
                    m_name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                }
            }
        }
        
        public bool IsExpanded
        {
            get 
            {
                // The getter rereads the setting on every call and overwrites the cached field, so
                // the setter compares against the last value that was read.
                switch (Severity) 
                {
                    case ValidationSeverity.Critical: 
                    case ValidationSeverity.Error:
                        m_isExpanded = Settings.Default.ErrorsGroupExpanded;
                        break; 
                    case ValidationSeverity.Warning: 
                        m_isExpanded = Settings.Default.WarningsGroupExpanded;
                        break; 
                    case ValidationSeverity.Informational: 
                        m_isExpanded = Settings.Default.InfosGroupExpanded;
                        break;
                    default:
                        // A severity outside the four handled values throws, both here and in the
                        // setter.
                        throw new UnexpectedEnumValueException("Severity", (Int32)Severity, typeof(ValidationSeverity));
                }
                return m_isExpanded; 
            }
            set
            {
                // Setting the same value as the last one read does nothing: no settings write and
                // no notification.
                if(value != m_isExpanded)
                {
                    switch (Severity) 
                    {
                        case ValidationSeverity.Critical: 
                        case ValidationSeverity.Error:
                            Settings.Default.ErrorsGroupExpanded = value;
                            break; 
                        case ValidationSeverity.Warning: 
                            Settings.Default.WarningsGroupExpanded = value;
                            break; 
                        case ValidationSeverity.Informational: 
                            Settings.Default.InfosGroupExpanded = value;
                            break;
                        default:
                            throw new UnexpectedEnumValueException("Severity", (int)Severity, typeof(ValidationSeverity));
                    }

                    m_isExpanded = value;
                    // Each change is saved to the user settings immediately.
                    Settings.Default.Save();
                    OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                }
            }
        }

        public ValidationSeverity Severity
        {
            get { return m_severity; }
            set
            {
                if(m_severity != value)
                {
                    // Changing Severity raises only its own notification; IsExpanded reads the
                    // setting for the new severity on its next get.
                    m_severity = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Severity"));
                }
            }
        }
    }
}

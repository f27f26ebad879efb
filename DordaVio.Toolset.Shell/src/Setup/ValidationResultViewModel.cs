/*
 * Wraps one ValidationResult for display under a group. Description, the source element and the
 * severity pass through from the result, while the displayed Source is always empty and ShowSource
 * is always false.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ValidationResultViewModel : NotifyPropertyChangedBase
    {
        private readonly ValidationResult m_result;

        internal ValidationResultViewModel(ValidationResult result, ValidationResultGroupViewModel group)
        {
            // Both result and group are required, since every property reads from one of them.
            if (result == null) throw new ArgumentNullException("result");
            if (group == null) throw new ArgumentNullException("group");

            m_result = result;
            Group = group;
        }

        public string Description { get { return m_result.Description; } }
        public string Source { get { return string.Empty; } }
        public bool ShowSource { get { return false; } }
        public ValidationResultGroupViewModel Group { get; private set; }

        internal SetupElement SourceElement { get { return m_result.Source; } }
        internal ValidationSeverity Severity { get { return m_result.Severity; } }
    }
}

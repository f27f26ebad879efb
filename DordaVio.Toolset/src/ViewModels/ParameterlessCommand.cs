using System;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// A command that runs an action and needs no parameter; it can execute unless
    /// <see cref="IsExecuteDisabled"/> is set.
    /// </summary>
    public class ParameterlessCommand : IParameterlessCommand
    {
        private readonly Action m_execute;
        private bool m_isExecuteDisabled;

        public ParameterlessCommand(Action execute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Gets or sets a value indicating whether the command is disabled; a change raises
        /// <see cref="CanExecuteChanged"/>.
        /// </summary>
        public bool IsExecuteDisabled
        {
            get { return m_isExecuteDisabled; }
            set
            {
                if (m_isExecuteDisabled != value)
                {
                    m_isExecuteDisabled = value;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CanExecute(object parameter) => !m_isExecuteDisabled;

        public void Execute(object parameter)
        {
            if (!m_isExecuteDisabled)
            {
                m_execute();
            }
        }
    }
}

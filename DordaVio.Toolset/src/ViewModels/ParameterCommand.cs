using System;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// A command that runs an action on its parameter; it can execute unless
    /// <see cref="IsExecuteDisabled"/> is set.
    /// </summary>
    public class ParameterCommand<TParameter> : IParameterCommand<TParameter>
    {
        private readonly Action<TParameter> m_execute;
        private bool m_isExecuteDisabled;

        public ParameterCommand(Action<TParameter> execute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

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
                m_execute(parameter == null ? default(TParameter) : (TParameter)parameter);
            }
        }
    }
}
